/*
 * Writes TVC tables to an EPPlus worksheet. The full table has a merged title row, a header row,
 * one row per spot with its name and duration, and a total row. PopulateHeaders writes the name
 * and duration columns, and PopulateData fills eight value and share columns two columns to the
 * right, adding up MHDataEntities per spot. The small table lists each spot's name, code and
 * duration under a single header row. Both public methods return the number of rows they use: 3 +
 * spots for the full table and 1 + spots for the small one.
 */
using OfficeOpenXml;
using System.Data;

using Database.DTOs.SpotDTO;

namespace CampaignEditor.GarveVia
{
    public class PrintTVCTable
    {
        public class TVCTableInfo
        {
            public IEnumerable<MHDataEntity> MHDataEntities { get; set; }
            public List<SpotDTO>             Spots           { get; set; }
        }
        public static int PopulateWorksheet(ExcelWorksheet worksheet, TVCTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            PopulateHeaders(worksheet, tableInfo.Spots, rowOff, colOff);
            // Data rows start below the title and header rows and skip the name and duration
            // columns.
            PopulateData(worksheet, tableInfo, rowOff + 2, colOff + 2);

            return 3 + tableInfo.Spots.Count();
        }

        private static void PopulateHeaders(ExcelWorksheet worksheet, List<SpotDTO> Spots, int rowOff = 1, int colOff = 1)
        {
            worksheet.Cells[rowOff, colOff, rowOff, colOff + 9].Merge = true;
            worksheet.Cells[rowOff, colOff, rowOff, colOff + 9].Value = "TVC Details - Primary Target Group";
            rowOff++;
            worksheet.Cells[rowOff, colOff].Value     = "TVC Name";
            worksheet.Cells[rowOff, colOff + 1].Value = "TVC Duration (seconds)";
            worksheet.Cells[rowOff, colOff + 2].Value = "GRP";
            worksheet.Cells[rowOff, colOff + 3].Value = "Share";
            worksheet.Cells[rowOff, colOff + 4].Value = "EqGRP";
            worksheet.Cells[rowOff, colOff + 5].Value = "Share";
            worksheet.Cells[rowOff, colOff + 6].Value = "Budget (net)";
            worksheet.Cells[rowOff, colOff + 7].Value = "Share";
            worksheet.Cells[rowOff, colOff + 8].Value = "Airings";
            worksheet.Cells[rowOff, colOff + 9].Value = "Share";

            MHTableTheme.SetMainHeaderStyle(worksheet, rowOff - 1, colOff, rowOff, colOff + 9);

            rowOff++;
            for(int i = 0; i < Spots.Count(); i++)
            {
                worksheet.Cells[rowOff + i, colOff].Value = Spots[i].spotname.Trim();
                worksheet.Cells[rowOff + i, colOff + 1].Value = Spots[i].spotlength;
            }

            // Styling runs through rowOff + Spots.Count, so it also covers the total row that
            // PopulateData writes.
            MHTableTheme.SetCellPopStyle(worksheet, rowOff, colOff,     rowOff + Spots.Count(), colOff);
            MHTableTheme.SetCellPopStyle(worksheet, rowOff, colOff + 1, rowOff + Spots.Count(), colOff + 1);
            MHTableTheme.SetInnerBorderColor(worksheet, rowOff - 2, colOff, rowOff - 1, colOff + 9);
        }
        private static void PopulateData(ExcelWorksheet worksheet, TVCTableInfo tableInfo, int rowOff, int colOff)
        {
            int spotCount = tableInfo.Spots.Count();

            for (int i = 0; i < spotCount; i++)
            {
                var spot = tableInfo.Spots[i];
                // Each spot's figures come from the entities whose Spot matches it; with no
                // matches the sums are 0 and the airings count is 0.
                var records = tableInfo.MHDataEntities.Where(e => e.Spot == spot);

                decimal grp = records.Sum(e => e.Grp1);
                decimal eqgrp = records.Sum(e => e.EqGRP1);
                decimal budget = records.Sum(e => e.EUR);
                int airings = records.Count();

                // Values sit at offsets 0, 2, 4 and 6 from colOff, and each share formula goes in
                // the column to its right.
                worksheet.Cells[rowOff + i, colOff].Value =     grp;
                worksheet.Cells[rowOff + i, colOff + 2].Value = eqgrp;
                worksheet.Cells[rowOff + i, colOff + 4].Value = budget;
                worksheet.Cells[rowOff + i, colOff + 6].Value = airings;
                for (int j = 0; j < 4; j++)
                {
                    // The share formula divides the value cell by its column's data sum, with the
                    // row bounds anchored by $ so every row uses the same total.
                    string colLetter = ExcelCellAddress.GetColumnLetter(colOff + 2 * j);

                    // If a column's values add up to zero, Excel shows a division error in that
                    // column's share cells.
                    worksheet.Cells[rowOff + i, colOff + 2 * j + 1].Formula = $"{colLetter}{rowOff + i}/SUM({colLetter}${rowOff}:{colLetter}${rowOff + spotCount - 1})";
                }
            }

            int totalRow = rowOff + tableInfo.Spots.Count();
            int firstDataRow = rowOff;
            // The Total label spans the name and duration columns to the left of colOff.
            worksheet.Cells[totalRow, colOff - 2, totalRow, colOff - 1].Merge = true;
            worksheet.Cells[totalRow, colOff - 2].Value = "Total";
            // Sums all eight columns, share columns included, so each share total comes to 1 and
            // the percent format shows it as 100%.
            for(int i = 0; i < 8; i++)
            {
                var c = colOff + i;
                var colLetter = ExcelCellAddress.GetColumnLetter(c);
                var formula = $"SUM({colLetter}{firstDataRow}:{colLetter}{totalRow - 1})";
                worksheet.Cells[totalRow, c].Formula = formula;
            }

            // i = 2 is Budget at colOff + 4, which gets the money format; GRP, EqGRP and Airings
            // get the rounded format. Each range includes the total row.
            for (int i = 0; i < 4; i++)
            {
                var col = colOff + 1 + 2 * i;
                MHTableTheme.SetCellDefaultStyle(worksheet, rowOff, col - 1, rowOff + spotCount, col - 1);
                if(i == 2)
                    MHTableTheme.SetCellMoneyFormat(worksheet, rowOff, col - 1, rowOff + spotCount, col - 1);
                else
                    MHTableTheme.SetCellRoundedFormat(worksheet, rowOff, col - 1, rowOff + spotCount, col - 1);
                MHTableTheme.SetCellPopStyle(worksheet, rowOff, col, rowOff + spotCount, col);
                MHTableTheme.SetCellPercentFormat(worksheet, rowOff, col, rowOff + spotCount, col);
            }
        }        

        public static int PopulateSmallWorksheet(ExcelWorksheet worksheet, List<SpotDTO> spots, int rowOff = 1, int colOff = 1)
        {
            PopulateSmallHeaders(worksheet, spots, rowOff, colOff);
            PopulateSmallData(worksheet, spots,  rowOff + 1, colOff);

            return 1 + spots.Count();
        }

        private static void PopulateSmallHeaders(ExcelWorksheet worksheet, List<SpotDTO> Spots, int rowOff = 1, int colOff = 1)
        {
            worksheet.Cells[rowOff, colOff].Value = "TVC Name";
            worksheet.Cells[rowOff, colOff + 1].Value = "Mark";
            worksheet.Cells[rowOff, colOff + 2].Value = "Duration";

            MHTableTheme.SetMainHeaderStyle(worksheet, rowOff, colOff, rowOff, colOff + 2);
            MHTableTheme.SetInnerBorderColor(worksheet, rowOff, colOff, rowOff, colOff + 2);
        }
        /// <summary>
        /// Names are written here without the Trim that PopulateHeaders applies.
        /// </summary>
        private static void PopulateSmallData(ExcelWorksheet worksheet, List<SpotDTO> spots, int rowOff, int colOff)
        {
            for (int i = 0; i < spots.Count; i++)
            {
                worksheet.Cells[rowOff + i, colOff].Value = spots[i].spotname;
                worksheet.Cells[rowOff + i, colOff + 1].Value = spots[i].spotcode;
                worksheet.Cells[rowOff + i, colOff + 2].Value = spots[i].spotlength;
            }

            MHTableTheme.SetCellSecondaryPopStyle(worksheet, rowOff, colOff, rowOff + spots.Count() - 1, colOff + 2);
        }
    }
}
