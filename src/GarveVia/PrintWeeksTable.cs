/*
 * Writes a per-week summary table into an EPPlus worksheet: a merged title row, a column header
 * row, one row per distinct WeekFrom, and a Total row. PopulateWorksheet calls PopulateHeaders at
 * the given offsets, then PopulateData two rows lower and two columns to the right, so figures
 * land under the header row and beside the two merged week-label columns. Both helpers build the
 * same ascending list of distinct weeks on their own, so row i in each refers to the same week.
 * The return value is the number of rows the table takes.
 */
using OfficeOpenXml;
using CampaignEditor.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.GarveVia
{
    public class PrintWeeksTable
    {
        public class WeeksTableInfo
        {
            public IEnumerable<MHDataEntity> MHDataEntities { get; set; } = null!;
        }

        public static int PopulateWorksheet(ExcelWorksheet worksheet, WeeksTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            PopulateHeaders(worksheet, tableInfo, rowOff, colOff);
            PopulateData(worksheet, tableInfo, rowOff + 2, colOff + 2);
            var weeksCount = tableInfo.MHDataEntities.DistinctBy(e => e.WeekFrom).Count();
            // Two rows for title and header, one for Total, plus one per week; for example, three
            // weeks gives 6 rows.
            return 2 + 1 + weeksCount;
        }

        private static void PopulateHeaders(ExcelWorksheet worksheet, WeeksTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            worksheet.Cells[rowOff, colOff, rowOff, colOff + 9].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = "Week Details - Primary Target Group";
            // Styles both the title row and the header row below it across all ten columns.
            MHTableTheme.SetMainHeaderStyle(worksheet, rowOff, colOff, rowOff + 1, colOff + 9);
            rowOff++; // Increase offset after setting details title and styling
            worksheet.Cells[rowOff, colOff, rowOff, colOff + 1].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = "Weeks";
            worksheet.Cells[rowOff, colOff + 2].Value = "GRP";
            worksheet.Cells[rowOff, colOff + 3].Value = "Share";
            worksheet.Cells[rowOff, colOff + 4].Value = "EqGRP";
            worksheet.Cells[rowOff, colOff + 5].Value = "Share";
            worksheet.Cells[rowOff, colOff + 6].Value = "Budget (net)";
            worksheet.Cells[rowOff, colOff + 7].Value = "Share";
            worksheet.Cells[rowOff, colOff + 8].Value = "Airings";
            worksheet.Cells[rowOff, colOff + 9].Value = "Share";
            rowOff++; // Increase row offset after setting headers
            var weeks = tableInfo.MHDataEntities
                .DistinctBy(e => e.WeekFrom)
                .Select(e => e.WeekFrom)
                .OrderBy(w => w)
                .ToList();
            // Each week is labelled from its start date to six days later in MM/dd/yyyy form, in a
            // cell merged over the two week columns.
            for (int i = 0; i < weeks.Count(); i++)
            {
                string firstLine = weeks[i].ToString("MM/dd/yyyy");
                string secondLine = weeks[i].AddDays(6).ToString("MM/dd/yyyy");
                string weekRange = string.Concat(firstLine, " - ", secondLine);
                worksheet.Cells[rowOff + i, colOff, rowOff + i, colOff + 1].Merge = true;
                worksheet.Cells[rowOff + i, colOff].Value = weekRange;
            }
            // The range runs one row past the last week, which is the row where PopulateData
            // writes the Total label.
            MHTableTheme.SetCellPopStyle(worksheet, rowOff, colOff, rowOff + weeks.Count(), colOff + 1);
            // rowOff has been advanced twice, so rowOff - 2 and rowOff - 1 are the title and
            // header rows.
            MHTableTheme.SetInnerBorderColor(worksheet, rowOff - 2, colOff, rowOff - 1, colOff + 9);
        }

        /// <summary>
        /// colOff here is the GRP column, so values sit at offsets 0, 2, 4 and 6 and each share
        /// column sits just to the right of its value.
        /// </summary>
        private static void PopulateData(ExcelWorksheet worksheet, WeeksTableInfo tableInfo, int rowOff, int colOff)
        {
            var weeks = tableInfo.MHDataEntities
                .DistinctBy(e => e.WeekFrom)
                .Select(e => e.WeekFrom)
                .OrderBy(w => w)
                .ToList();
            int i = 0;
            while(i < weeks.Count())
            {
                // Airings is the number of entities in the week, not a sum of any field.
                var data = tableInfo.MHDataEntities.Where(e => e.WeekFrom == weeks[i]);
                decimal grps = data.Sum(e => e.Grp1);
                decimal eqGrps = data.Sum(e => e.EqGRP1);
                decimal euros = data.Sum(e => e.EUR);
                int airings = data.Count();
                worksheet.Cells[rowOff + i, colOff].Value = grps;
                worksheet.Cells[rowOff + i, colOff + 2].Value = eqGrps;
                worksheet.Cells[rowOff + i, colOff + 4].Value = euros;
                worksheet.Cells[rowOff + i, colOff + 6].Value = airings;
                for(int j = 0; j < 4; j++)
                {
                    string colLetter = ExcelCellAddress.GetColumnLetter(colOff + j * 2);
                    // Share is the week's value over the column total across all week rows, with
                    // anchored rows; with rowOff 3, three weeks and GRP in column C, the second
                    // week gets C4/SUM(C$3:C$5).
                    worksheet.Cells[rowOff + i, colOff + 1 + j * 2].Formula = $"{colLetter}{rowOff + i}/SUM({colLetter}${rowOff}:{colLetter}${rowOff + weeks.Count() - 1})";
                }
                i++;
            }
            // The Total row follows the last week row, and its label is merged over the two week
            // columns to the left of colOff.
            var totalRowOff = rowOff + weeks.Count();
            var firstRowOff = rowOff;
            worksheet.Cells[totalRowOff, colOff - 2, totalRowOff, colOff - 1].Merge = true;
            worksheet.Cells[totalRowOff, colOff - 2].Value = "Total";
            // All eight value and share columns get a column sum, so a share total adds up to 1
            // whenever its value column sums to a nonzero amount.
            for(int j = 0; j < 8; j++)
            {
                var colOffset = colOff + j;
                string colLetter = ExcelCellAddress.GetColumnLetter(colOffset);
                string formula = $"SUM({colLetter}{firstRowOff}:{colLetter}{totalRowOff - 1})";
                worksheet.Cells[totalRowOff, colOffset].Formula = formula;
            }
            // Each pass formats one value column and its share column, including the Total row; j
            // == 2 is the budget column, which gets the money format.
            for(int j = 0; j < 4; j++)
            {
                var colOffset = colOff + 1 + 2 * j;
                MHTableTheme.SetCellDefaultStyle(worksheet, rowOff, colOffset - 1, rowOff + weeks.Count, colOffset - 1);
                if (j == 2)
                {
                    MHTableTheme.SetCellMoneyFormat(worksheet, rowOff, colOffset - 1, rowOff + weeks.Count, colOffset - 1);
                }
                else
                {
                    MHTableTheme.SetCellRoundedFormat(worksheet, rowOff, colOffset - 1, rowOff + weeks.Count, colOffset - 1);
                }
                MHTableTheme.SetCellPopStyle(worksheet, rowOff, colOffset, rowOff + weeks.Count, colOffset);
                MHTableTheme.SetCellPercentFormat(worksheet, rowOff, colOffset, rowOff + weeks.Count, colOffset);
            }
        }
    }
}
