/*
 * Turns a per-spot, per-week matrix of SpotGoals into formatted text rows for weekly forecast
 * grids. For each target, GetRows builds a value matrix through GetListValues and GetSpotValues.
 * In that matrix each row is one spot's weekly values followed by its row total, and a final row
 * holds the column sums. GetRows then appends either share rows, where each cell is divided by its
 * column's total, or, when useDelta is set, ratio rows of realized over planned values taken from
 * the planned counterpart matrix. WeeklyGridRow formats each numeric row: plain values to at most
 * two decimals, share or ratio rows as whole percentages.
 */
using Database.DTOs.SpotDTO;
using Database.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.UserControls.ForecastGrids.VeltaLix
{
    public class WeeklyGridRow
    {
        /// <summary>
        /// One formatted string per column, including the trailing total column.
        /// </summary>
        public string[] Values { get; set; }

        public WeeklyGridRow(List<decimal> decimalValues, bool isShareRow)
        {
            // Share rows are scaled by 100 and rounded to whole numbers, so 0.256 becomes "26%".
            // Other rows round to two decimals and drop trailing zeros, so 3.50 becomes "3.5" and
            // 4.00 becomes "4".
            Values = decimalValues.Select(v => isShareRow ? Math.Round(v * 100, 0).ToString("0") + "%": Math.Round(v, 2).ToString("0.##")).ToArray();
        }
    }

    public class WeeklyGridsData
    {
        /// <summary>
        /// Selects which SpotGoals field GetValueForMetric and GetPlannedValueForMetric read.
        /// </summary>
        public enum Metric
        {
            GRP = 0,
            EqGRP = 1,
            Budget = 2,
            Insertations = 3
        }

        /// <summary>
        /// Number of targets iterated by GetRows; only indices 0 to 3 map to goal fields, so any
        /// higher target yields all-zero rows.
        /// </summary>
        private int numTargets;
        /// <summary>
        /// Week count of the first spot plus one column for the row total.
        /// </summary>
        private int colNum;
        /// <summary>
        /// When true, GetRows appends realized-over-planned ratio rows instead of share-of-total
        /// rows.
        /// </summary>
        private bool useDelta;

        /// <summary>
        /// Outer list holds one entry per spot, inner list one SpotGoals per week column.
        /// </summary>
        public List<List<SpotGoals>> WeeklySpotValues { get; set; }

        public  SpotDTO TotalSpot = new SpotDTO(-1, " ", "Total", 0, true);

        public WeeklyGridsData(int numTargets, List<List<SpotGoals>> weeklySpotValues, bool useDelta = false)
        {
            this.numTargets = numTargets;
            this.WeeklySpotValues = weeklySpotValues;
            // Requires at least one spot; the first spot's week count sets the width of every row,
            // and the extra column holds the row total.
            this.colNum = WeeklySpotValues[0].Count + 1;
            this.useDelta = useDelta;
        }

        public int ColNum
        {
            get { return colNum; }
        }

        public List<WeeklyGridRow> GetRows(Metric metric)
        {
            List<WeeklyGridRow> rows = new List<WeeklyGridRow>();
            // Per target this adds (spots + 1) value rows followed by (spots + 1) percentage rows.
            // Example: 2 spots over 3 weeks with 2 targets gives rows of 4 values and 12 rows in
            // all, ordered target 0 values, target 0 shares, target 1 values, target 1 shares.
            for (int target = 0; target < numTargets; target++)
            {
                List<List<decimal>> listValues = GetListValues(metric, target);
                foreach (List<decimal> decimalValues in listValues)
                {
                    rows.Add(new WeeklyGridRow(decimalValues, false));
                }
                List<List<decimal>> shareValues;
                if (useDelta)
                {
                    // The planned matrix is built from the same spots with the same layout as
                    // listValues, so the ratio is taken cell by cell, totals included.
                    List<List<decimal>> listValuesPlanned = GetPlannedListValues(metric, target);
                    shareValues = GetDeltaValues(listValues, listValuesPlanned);
                }
                else
                {
                    shareValues = GetShareValues(listValues);
                }
                foreach (List<decimal> decimalValues in shareValues)
                {
                    rows.Add(new WeeklyGridRow(decimalValues, true));
                }
            }
            return rows;
        }

        private List<List<decimal>> GetListValues(Metric metric, int target)
        {
            List<List<decimal>> valueMatrix = new List<List<decimal>>();
            // Column sums start at zero, one per week plus one for the row totals, so the last
            // cell of this row ends up as the grand total.
            List<decimal> colSum = new List<decimal>(new decimal[colNum]);

            for (int i = 0; i < this.WeeklySpotValues.Count; i++)
            {
                List<decimal> spotValues = GetSpotValues(metric, i, target, false);
                valueMatrix.Add(spotValues);

                // Only the first colNum cells of each spot row are summed; a spot with fewer weeks
                // than the first spot makes spotValues[j] throw.
                for (int j = 0; j < colNum; j++)
                {
                    colSum[j] += spotValues[j];
                }
            }

            valueMatrix.Add(colSum);

            return valueMatrix;
        }

        /// <summary>
        /// Mirrors GetListValues but reads planned goal fields by passing true to GetSpotValues.
        /// </summary>
        private List<List<decimal>> GetPlannedListValues(Metric metric, int target)
        {
            List<List<decimal>> valueMatrix = new List<List<decimal>>();
            List<decimal> colSum = new List<decimal>(new decimal[colNum]);

            for (int i = 0; i < this.WeeklySpotValues.Count; i++)
            {
                List<decimal> spotValues = GetSpotValues(metric, i,target, true);

                valueMatrix.Add(spotValues);

                for (int j = 0; j < colNum; j++)
                {
                    colSum[j] += spotValues[j];
                }
            }

            valueMatrix.Add(colSum);

            return valueMatrix;
        }


        //This will return a row showing the spots over the different columns
        private List<decimal> GetSpotValues(Metric metric, int spotIndex,int target, bool useDelta = false)
        {
            // The useDelta parameter shadows the field and here selects planned rather than
            // realized fields. Example: weekly values 2, 3 and 5 yield the row 2, 3, 5, 10.
            List<decimal> valueRow = new List<decimal>();
            decimal rowSum = 0;
            foreach (SpotGoals weeklySpotGoals in WeeklySpotValues[spotIndex])
            {
                decimal val;
                if (useDelta == false)
                    val = GetValueForMetric(metric, weeklySpotGoals, target);
                else
                    val = GetPlannedValueForMetric(metric, weeklySpotGoals, target);

                valueRow.Add(val);
                rowSum += val;
            }

            valueRow.Add(rowSum);

            return valueRow;
        }

        /// <summary>
        /// Koristimo ovaj metod za izdvajanje potrebne veličine koja se u zavisnosti od
        /// tabele koja se radi prikazuje u gridu
        /// </summary>
        /// <param name="metric"></param>
        /// <param name="spotGoals"></param>
        /// <returns></returns>
        static decimal GetValueForMetric(Metric metric, SpotGoals spotGoals, int target)
        {
            // Budget and Insertations read the same fields for every target; only GRP and EqGRP
            // switch fields by target. Target indices outside 0 to 3 fall through to zero.
            if(target == 0) //TargetAdults
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.Grp;
                    case Metric.EqGRP: return spotGoals.EqGrp1;
                    case Metric.Budget: return spotGoals.Budget;
                    case Metric.Insertations: return spotGoals.Insertations;
                }

            } else if(target == 1) //TargetSale
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.GrpSale;
                    case Metric.EqGRP: return spotGoals.EqGrpSale;
                    case Metric.Budget: return spotGoals.Budget;
                    case Metric.Insertations: return spotGoals.Insertations;
                }
            }
            else if (target == 2) //Demo male
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.Grp2;
                    case Metric.EqGRP: return spotGoals.EqGrp2;
                    case Metric.Budget: return spotGoals.Budget;
                    case Metric.Insertations: return spotGoals.Insertations;
                }
            }
            else if (target == 3) //Demo female
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.Grp3;
                    case Metric.EqGRP: return spotGoals.EqGrp3;
                    case Metric.Budget: return spotGoals.Budget;
                    case Metric.Insertations: return spotGoals.Insertations;
                }
            }

            return 0.0M;
        }

        /// <summary>
        /// Koristimo ovaj metod za izdvajanje potrebne veličine koja se u zavisnosti od
        /// tabele koja se radi prikazuje u gridu
        /// </summary>
        /// <param name="metric"></param>
        /// <param name="spotGoals"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        static decimal GetPlannedValueForMetric(Metric metric, SpotGoals spotGoals, int target)
        {
            // Same mapping as GetValueForMetric but with planned fields; unknown targets also
            // return zero.
            if (target == 0) //TargetAdults
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.GrpP;
                    case Metric.EqGRP: return spotGoals.EqGrp1P;
                    case Metric.Budget: return spotGoals.BudgetP;
                    case Metric.Insertations: return spotGoals.InsertationsP;
                }

            }
            else if (target == 1) //TargetSale
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.GrpSaleP;
                    case Metric.EqGRP: return spotGoals.EqGrpSaleP;
                    case Metric.Budget: return spotGoals.BudgetP;
                    case Metric.Insertations: return spotGoals.InsertationsP;
                }
            }
            else if (target == 2) //Demo male
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.Grp2P;
                    case Metric.EqGRP: return spotGoals.EqGrp2P;
                    case Metric.Budget: return spotGoals.BudgetP;
                    case Metric.Insertations: return spotGoals.InsertationsP;
                }
            }
            else if (target == 3) //Demo female
            {
                switch (metric)
                {
                    case Metric.GRP: return spotGoals.Grp3P;
                    case Metric.EqGRP: return spotGoals.EqGrp3P;
                    case Metric.Budget: return spotGoals.BudgetP;
                    case Metric.Insertations: return spotGoals.InsertationsP;
                }
            }

            return 0;
        }

        /// <summary>
        /// This returns the share
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static List<List<decimal>> GetShareValues(List<List<decimal>> matrix)
        {
            if (matrix == null || matrix.Count == 0)
                return new List<List<decimal>>();

            // The last row is treated as the column totals, matching the layout built by
            // GetListValues.
            int rows = matrix.Count;
            int cols = matrix[0].Count;
            int totalRow = Math.Max(0, matrix.Count - 1);

            // Initialize result matrix
            List<List<decimal>> resultMatrix = new List<List<decimal>>(rows);
            for (int i = 0; i < rows; i++)
                resultMatrix.Add(new List<decimal>(new decimal[cols]));

            // Process each column
            for (int j = 0; j < cols; j++)
            {
                decimal columnTotal = matrix[totalRow][j];

                // Calculate share for each row
                for (int i = 0; i < rows; i++)
                {
                    // A zero total gives zero shares instead of dividing by zero. Example: a
                    // column with spot values 2 and 6 and total 8 gives 0.25, 0.75 and 1, shown as
                    // "25%", "75%" and "100%".
                    resultMatrix[i][j] = columnTotal == 0
                        ? 0
                        : matrix[i][j] / columnTotal;
                }
            }

            return resultMatrix;
        }


        public static List<List<decimal>> GetDeltaValues(List<List<decimal>> matrixReal, List<List<decimal>> matrixPlanned)
        {
            if (matrixReal == null || matrixReal.Count == 0)
                return new List<List<decimal>>();

            int rows = matrixReal.Count;
            // matrixPlanned must have at least as many rows and columns as matrixReal, or indexing
            // it throws.
            int cols = matrixReal[0].Count;

            // Initialize result matrix
            List<List<decimal>> resultMatrix = new List<List<decimal>>(rows);
            for (int i = 0; i < rows; i++)
                resultMatrix.Add(new List<decimal>(new decimal[cols]));

            // Process each column
            for (int j = 0; j < cols; j++)
            {
                for (int i = 0; i < rows; i++)
                {
                    // Ratio of realized over planned: a plan of 10 and a realized 12 give 1.2,
                    // shown as "120%"; a zero plan gives 0.
                    resultMatrix[i][j] = matrixPlanned[i][j] == 0 ? 0 : matrixReal[i][j] / matrixPlanned[i][j];
                }
            }

            return resultMatrix;
        }
    }

}
