/*
 * Writes a day-part split table into an EPPlus worksheet. The table has a styled title, one row
 * per day part with its name and time-span definition, a GRPs and Share column pair for each
 * channel group, a TOTAL pair, and a Total row. PopulateWorksheet runs PopulateHeaders for the
 * title and two label columns. It then runs PopulateData one row down and two columns right, so
 * both halves share the same data rows. Shares and totals are Excel formulas, not computed values.
 */
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.DayPartDTO;
using OfficeOpenXml;

namespace CampaignEditor.GarveVia
{
    public class PrintDayPartTable
    {
        /// <summary>
        /// DayPartsDict needs a key for every entry in DayParts, and MHDPEntities are matched to
        /// ChannelGroups by chgrid.
        /// </summary>
        public class DayPartTableInfo
        {
            public IEnumerable<MHDPEntity> MHDPEntities { get; set; }
            public DayPartDTO[] DayParts { get; set; }
            public ChannelGroupDTO[] ChannelGroups { get; set; }
            public Dictionary<DayPartDTO, List<Database.DTOs.DPTimeDTO.DPTimeDTO>> DayPartsDict { get; set; }
        }
        public static int PopulateWorksheet(ExcelWorksheet worksheet, DayPartTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            PopulateHeaders(worksheet, tableInfo.DayParts, tableInfo.DayPartsDict, rowOff, colOff, tableInfo.ChannelGroups.Count());
            // The +2 column offset leaves room for the Day Part and definition columns that
            // PopulateHeaders fills.
            PopulateData(worksheet, tableInfo.ChannelGroups, tableInfo.MHDPEntities, rowOff + 1, colOff + 2);

            // Counts the title, group-name, GRPs/Share and Total rows, plus one row per
            // DayPartsDict entry.
            return 4 + tableInfo.DayPartsDict.Count();
        }

        static void PopulateHeaders(ExcelWorksheet worksheet, DayPartDTO[] dayParts, Dictionary<DayPartDTO, List<Database.DTOs.DPTimeDTO.DPTimeDTO>> dayPartsDict, int rowOff = 1, int colOff = 1, int numOfChGroups = 1)
        {
            // Width is two label columns, two per group and two for TOTAL. With 3 groups that is
            // (3 + 2) * 2 = 10 columns, colOff to colOff + 9.
            worksheet.Cells[rowOff, colOff, rowOff, colOff + (numOfChGroups + 2) * 2 - 1].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = "Day Parts Split - Primary Target Group";
            MHTableTheme.SetMainHeaderStyle(worksheet, rowOff, colOff, rowOff + 2, colOff + (numOfChGroups + 2) * 2 - 1);
            worksheet.Cells[rowOff + 1, colOff, rowOff + 1, colOff + 1].Merge = true;
            // After this shift, rowOff points at the "Day Part" label row, which lines up with
            // PopulateData's GRPs/Share row.
            rowOff += 2;
            worksheet.Cells[rowOff, colOff].Value = "Day Part";

            for (int i = 0; i < dayParts.Count(); i++)
            {
                worksheet.Cells[rowOff + i + 1, colOff].Value = dayParts[i].name.Trim();
            }

            worksheet.Cells[rowOff, colOff + 1].Value = "Day Part definition";

            for (int i = 0; i < dayParts.Count(); i++)
            {
                // Indexing throws KeyNotFoundException if a day part is not a key in dayPartsDict.
                worksheet.Cells[rowOff + i + 1, colOff + 1].Value = string.Join(", ", dayPartsDict[dayParts[i]].Select(dp => dp.PrintSpan()).ToList());
            }

            // The range ends one row past the last day part, so the Total row's label cells are
            // styled too.
            MHTableTheme.SetCellPopStyle(worksheet, rowOff + 1, colOff, rowOff + dayParts.Count() + 1, colOff);
            MHTableTheme.SetCellPopStyle(worksheet, rowOff + 1, colOff + 1, rowOff + dayParts.Count() + 1, colOff + 1);
        }

        static void PopulateData(ExcelWorksheet worksheet, IEnumerable<ChannelGroupDTO> chGroups, IEnumerable<MHDPEntity> dpEntities, int rowOff, int colOff)
        {
            int maxCount = 0;
            int colStart = colOff;
            int rowStart = rowOff + 2;
            List<(int col, IEnumerable<decimal> list)> chGroupList = new List<(int, IEnumerable<decimal>)>();


            foreach (var chGroup in chGroups)
            {
                var dpGroup = dpEntities.FirstOrDefault(d => d.ChGroup.chgrid == chGroup.chgrid);
                // A group with no matching entity or no TrpList counts as zero rows. maxCount
                // keeps the longest list, which sizes the TOTAL rows.
                var count = dpGroup?.TrpList?.Count() ?? 0;

                if (count > maxCount)
                {
                    maxCount = count;
                }

                worksheet.Cells[rowOff, colStart, rowOff, colStart + 1].Merge = true;

                worksheet.Cells[rowOff, colStart].Value = chGroup.chgrname.Trim().ToUpper();
                worksheet.Cells[rowOff + 1, colStart].Value = "GRPs";
                worksheet.Cells[rowOff + 1, colStart + 1].Value = "Share";

                var row = rowStart;

                if (dpGroup != null)
                {
                    foreach (var trp in dpGroup.TrpList)
                    {
                        worksheet.Cells[row, colStart].Value = trp;
                        var columnLetter = ExcelCellAddress.GetColumnLetter(colStart);

                        // Each share is measured against the group's own rows only. With column D,
                        // rowStart 5 and count 3, the formula is D5/SUM(D$5:D$7).
                        worksheet.Cells[row, colStart + 1].Formula =
                         $"{columnLetter}{row}/SUM({columnLetter}${rowStart}:{columnLetter}${rowStart + count - 1})";

                        row++;
                    }
                }

                // A group without data still takes a column pair and keeps an empty list, so the
                // styling loop and the TOTAL references stay aligned.
                chGroupList.Add((colStart, dpGroup?.TrpList ?? Enumerable.Empty<decimal>()));
                colStart += 2;
            }

            var numOfColumns = colStart;
            worksheet.Cells[rowOff, numOfColumns, rowOff, numOfColumns + 1].Merge = true;
            worksheet.Cells[rowOff, numOfColumns].Value = "TOTAL";
            worksheet.Cells[rowOff + 1, numOfColumns].Value = "GRPs";
            worksheet.Cells[rowOff + 1, numOfColumns + 1].Value = "Share";

            for (int i = rowStart; i < rowStart + maxCount; i++)
            {
                string[] cellRefs = chGroupList.Select(pair => ExcelCellAddress.GetColumnLetter(pair.col) + i).ToArray();
                // Cells for groups with shorter lists are blank, and SUM treats them as zero.
                worksheet.Cells[i, numOfColumns].Formula = "SUM(" + string.Join(",", cellRefs) + ")";
                var columnLetter = ExcelCellAddress.GetColumnLetter(numOfColumns);
                worksheet.Cells[i, numOfColumns + 1].Formula =
                        $"{columnLetter}{i}/SUM({columnLetter}${rowStart}:{columnLetter}${rowStart + maxCount - 1})";
            }

            var totalRow = rowStart + maxCount;
            // The Total label goes in the two label columns left of colOff, so this depends on the
            // caller passing the +2 offset.
            worksheet.Cells[totalRow, colOff - 2, totalRow, colOff - 1].Merge = true;
            worksheet.Cells[totalRow, colOff - 2].Value = "Total";

            for (int i = colOff; i <= numOfColumns + 1; i++)
            {
                string hChar = ExcelCellAddress.GetColumnLetter(i);
                // Share columns are summed as well, so each group's Total share adds up its own
                // fractions.
                worksheet.Cells[totalRow, i].Formula = $"SUM({hChar}${rowStart}:{hChar}${totalRow - 1})";
            }

            // The loop bound is inclusive, so the extra pass styles the TOTAL pair. c is each
            // pair's Share column and c - 1 its GRPs column.
            for (int i = 0; i <= chGroupList.Count(); i++)
            {
                int c = colOff + 1 + 2 * i;
                MHTableTheme.SetCellDefaultStyle(worksheet, rowStart, c - 1, totalRow, c - 1);
                MHTableTheme.SetCellRoundedFormat(worksheet, rowStart, c - 1, totalRow, c - 1);
                MHTableTheme.SetCellPopStyle(worksheet, rowStart, c, totalRow, c);
                MHTableTheme.SetCellPercentFormat(worksheet, rowStart, c, totalRow, c);
            }

            // rowOff - 1 is the title row, so the borders cover the whole header block across both
            // halves.
            MHTableTheme.SetInnerBorderColor(worksheet, rowOff - 1, colOff - 2, rowOff + 1, numOfColumns + 1);
        }
    }
}
