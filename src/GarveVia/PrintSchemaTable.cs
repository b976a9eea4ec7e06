/*
 * Builds a campaign schedule in an Excel worksheet through EPPlus: two header rows of attribute
 * titles and a month-and-day calendar, then one block of rows per channel with a total row under
 * each. PopulateWorksheet writes the headers first because PopulateDatesHeaders records the
 * weekend columns in SchemaTableInfo.weekendColIndex, and PopulateChannelTuples later reads that
 * list to shade those columns. The number of rating columns, one to three, follows the target
 * count, and the header writer and the data writer apply the same tests so the columns line up.
 * Date columns start right after Airings, and each tuple's Terms fill them one per day.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;

using Database.DTOs.ChannelDTO;
using Database.DTOs.CampaignDTO;
using Database.DTOs.TargetDTO;
using Database.Entities;

namespace CampaignEditor.GarveVia
{
    public class PrintSchemaTable
    {
        /// <summary>
        /// Inputs shared by all writers. weekendColIndex starts empty and is appended to while the
        /// headers are written, so reusing one instance for a second sheet keeps the earlier
        /// columns in the list.
        /// </summary>
        public class SchemaTableInfo
        {
            public IEnumerable<MediaPlanTuple> MPTuples { get; set; }
            public List<TargetDTO>             Targets  { get; set; }
            public List<ChannelDTO>            Channels { get; set; }
            public CampaignDTO                 Campaign { get; set; }
            public List<int>                   weekendColIndex { get; set; } = new List<int>();
        }
        /// <summary>
        /// Headers take rows rowOff and rowOff + 1, and data starts two rows below rowOff. The
        /// returned count adds the two header rows to the number of entries in Channels, including
        /// channels that have no tuples and so write no rows.
        /// </summary>
        public static int PopulateWorksheet(ExcelWorksheet worksheet, SchemaTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            PopulateHeaders(worksheet, tableInfo, rowOff, colOff);
            PopulateData(   worksheet, tableInfo, rowOff + 2, colOff);

            // Freezes every row above the first data row; a split at column 1 leaves no columns
            // frozen.
            worksheet.View.FreezePanes(rowOff + 2, 1);

            return 2 + tableInfo.Channels.Count();
        }

        private static void PopulateHeaders(ExcelWorksheet worksheet, SchemaTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            // Attribute titles go on the lower header row. The value returned is the column just
            // past the last title, which is where the calendar begins, so the month row starts
            // there and the attribute columns have nothing above them in the top row.
            var lastHeaderColumn = PopulateAttributesHeaders(worksheet, tableInfo, rowOff + 1, colOff);
            var lastDateColumn   = PopulateDatesHeaders(      worksheet, tableInfo, rowOff    , lastHeaderColumn);

            // The top row is styled only across the calendar, while the lower row is styled across
            // the full width.
            MHTableTheme.SetMainHeaderStyleWithoutBorders(worksheet, rowOff,     lastHeaderColumn,  rowOff,     lastDateColumn);
            MHTableTheme.SetMainHeaderStyleWithoutBorders(worksheet, rowOff + 1, colOff,            rowOff + 1, lastDateColumn);
            MHTableTheme.SetInnerBorderColor(worksheet, rowOff, colOff, rowOff + 1, lastDateColumn);

            // Black outline: the left and top edges of the month row, the right edge of the last
            // date column over both rows, then the left and top edges of the attribute titles,
            // which sit one row lower.
            worksheet.Cells[rowOff, lastHeaderColumn].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            worksheet.Cells[rowOff, lastHeaderColumn].Style.Border.Left.Color.SetColor(MHTableTheme.BlackBorderColor);
            worksheet.Cells[rowOff, lastHeaderColumn, rowOff, lastDateColumn].Style.Border.Top.Style = ExcelBorderStyle.Thin;
            worksheet.Cells[rowOff, lastHeaderColumn, rowOff, lastDateColumn].Style.Border.Top.Color.SetColor(MHTableTheme.BlackBorderColor);
            worksheet.Cells[rowOff, lastDateColumn, rowOff + 1, lastDateColumn].Style.Border.Right.Style = ExcelBorderStyle.Thin;
            worksheet.Cells[rowOff, lastDateColumn, rowOff + 1, lastDateColumn].Style.Border.Right.Color.SetColor(MHTableTheme.BlackBorderColor);
            worksheet.Cells[rowOff + 1, colOff].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            worksheet.Cells[rowOff + 1, colOff].Style.Border.Left.Color.SetColor(MHTableTheme.BlackBorderColor);
            worksheet.Cells[rowOff + 1, colOff, rowOff + 1, lastHeaderColumn - 1].Style.Border.Top.Style = ExcelBorderStyle.Thin;
            worksheet.Cells[rowOff + 1, colOff, rowOff + 1, lastHeaderColumn - 1].Style.Border.Top.Color.SetColor(MHTableTheme.BlackBorderColor);
        }
        private static int PopulateAttributesHeaders(ExcelWorksheet worksheet, SchemaTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            List<string> headers = new() { "Channel", "Program", "Position", "Break time", "Primary TG Rating", "Buying TG Rating", "Affinity", "Budget (net)", "Airings" };
            // Indexes into headers that double as column offsets from colOff, because
            // LoadFromArrays puts headers[0] at colOff; index 4 is Primary TG Rating.
            List<int> wrapTextCol = new() { 4 };

            // Extra rating titles go right after Primary at indexes 5 and 6, which pushes every
            // later title one column to the right.
            if (tableInfo.Targets.Count() > 1)
            {
                headers.Insert(5, "Secondary TG Rating");
                wrapTextCol.Add(5);
            }
            if (tableInfo.Targets.Count() > 2)
            {
                headers.Insert(6, "Tertiary TG Rating");
                wrapTextCol.Add(6);
            }
            // Adds the index of Buying TG Rating, which follows the last rating title. With one
            // target the wrapped indexes are 4 and 5; with three targets they are 4 through 7.
            wrapTextCol.Add(wrapTextCol.Last() + 1);

            worksheet.Cells[rowOff, colOff].LoadFromArrays(new[] { headers.ToArray<object>() });
            foreach (var col in wrapTextCol)
                worksheet.Cells[rowOff, colOff + col].Style.WrapText = true;

            // Exclusive end: with colOff 1 and the nine base titles this returns 10, the first
            // calendar column.
            return colOff + headers.Count();
        }
        private static int PopulateDatesHeaders(ExcelWorksheet worksheet, SchemaTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            var startDate = TimeFormat.YMDStringToDateTime(tableInfo.Campaign.cmpsdate);
            var endDate = TimeFormat.YMDStringToDateTime(tableInfo.Campaign.cmpedate);

            // One slot per calendar month the campaign touches. For example, 15 Jan to 10 Mar of
            // the same year gives 0 * 12 + (3 - 1) + 1 = 3 slots.
            List<int> monthsDaysCount = new(new int[(endDate.Year - startDate.Year) * 12 + (endDate.Month - startDate.Month) + 1]);

            List<DateTime> datesList = new();
            for (var currentDate = startDate.Date; currentDate <= endDate.Date; currentDate = currentDate.AddDays(1))
            {
                datesList.Add(currentDate);
                // The same month arithmetic maps each day to its slot, so every slot ends up with
                // at least one day and no merge below is empty.
                int monthsOffset = (currentDate.Year - startDate.Year) * 12 + (currentDate.Month - startDate.Month);
                monthsDaysCount[monthsOffset]++;
            }

            int coff = colOff;
            for(int i = 0; i < monthsDaysCount.Count; i++)
            {
                // Merges the month label across that month's day columns, and coff moves right by
                // the month's day count. The name comes from startDate plus i months in the
                // invariant culture, so it is English whatever the system locale.
                worksheet.Cells[rowOff, coff, rowOff, coff + monthsDaysCount[i] - 1].Merge = true;
                worksheet.Cells[rowOff, coff].Value = startDate.AddMonths(i).ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture);
                coff += monthsDaysCount[i];
            }

            rowOff++;
            // Dates are stored as date values; the "d" format shows only the day of the month,
            // which fits the narrow columns.
            worksheet.Cells[rowOff, colOff].LoadFromArrays(new[] { datesList.Cast<object>().ToArray() });
            worksheet.Cells[rowOff, colOff, rowOff, colOff + datesList.Count() - 1].Style.Numberformat.Format = "d";

            for (int i = colOff; i <= colOff + datesList.Count() - 1; i++)
                worksheet.Column(i).Width = 3.18;

            // Stores the absolute column numbers of Saturdays and Sundays in the shared list for
            // PopulateChannelTuples.
            for (int i = 0; i < datesList.Count(); i++)
            {
                if (datesList[i].DayOfWeek == DayOfWeek.Sunday || datesList[i].DayOfWeek == DayOfWeek.Saturday)
                    tableInfo.weekendColIndex.Add(colOff + i);
            }

            // Inclusive end, unlike PopulateAttributesHeaders, which returns the column past its
            // last title.
            return colOff + datesList.Count() - 1;
        }

        private static void PopulateData(ExcelWorksheet worksheet, SchemaTableInfo tableInfo, int rowOff = 1, int colOff = 1)
        {
            foreach (var channel in tableInfo.Channels)
            {                
                // Tuples keep their order from MPTuples. A channel without tuples writes nothing
                // and does not move the row, which also ensures PopulateChannelTuples always
                // receives a non-empty list.
                var channelTuples = tableInfo.MPTuples.Where(mpt => mpt.MediaPlan.chid == channel.chid).ToList();
                if (channelTuples.Count() == 0)
                    continue;

                PopulateChannelTuples(worksheet, channelTuples, channel, tableInfo.Targets, tableInfo, rowOff, colOff);

                // Each block takes its tuple rows plus one total row.
                rowOff += channelTuples.Count() + 1;
            }
        }

        private static void PopulateChannelTuples(ExcelWorksheet worksheet, List<MediaPlanTuple> channelTuples, ChannelDTO channel, List<TargetDTO> targets, SchemaTableInfo tableInfo, int rowOff, int colOff)
        {
            int count = channelTuples.Count();

            // The channel name is written once, in a cell merged down the block's rows and aligned
            // to the top.
            worksheet.Cells[rowOff, colOff, rowOff + count - 1, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = channel.chname.Trim();
            worksheet.Cells[rowOff, colOff, rowOff + count - 1, colOff].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;

            int coff = colOff;
            for (int i = 0; i < count; i++)
            {
                // Columns follow the header order: Program, Position, Break time, the ratings,
                // Buying rating, Affinity, Budget, Airings. After the loop, coff is the first date
                // column.
                coff = colOff + 1;
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Name.Trim();
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Position.Trim();
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Blocktime?.Trim();
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Amrp1;

                if (targets.Count() > 1)
                    worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Amrp2;
                if (targets.Count() > 2)
                    worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Amrp3;

                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Amrpsale;
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Affinity;
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Price;
                worksheet.Cells[rowOff + i, coff++].Value = channelTuples[i].MediaPlan.Insertations;
            }

            MHTableTheme.SetCellRoundedDecimalFormat(worksheet, rowOff, colOff + 4, rowOff + count, coff + 5);
            if (targets.Count > 1)
                MHTableTheme.SetCellRoundedDecimalFormat(worksheet, rowOff, colOff + 6, rowOff + count, colOff + 6);
            if (targets.Count > 2)
                MHTableTheme.SetCellRoundedDecimalFormat(worksheet, rowOff, colOff + 7, rowOff + count, colOff + 7);

            // Budget and Airings are the two columns before coff, and the total row sums them over
            // the block. For example, rowOff 3 and count 4 put SUM over rows 3 to 6 in row 7.
            var priceColLetter      = ExcelCellAddress.GetColumnLetter(coff - 2);
            var airingsColLetter    = ExcelCellAddress.GetColumnLetter(coff - 1);
            worksheet.Cells[rowOff + count, colOff].Value = "Total";
            worksheet.Cells[rowOff + count, coff - 2].Formula = $"SUM({priceColLetter}{rowOff}:{priceColLetter}{rowOff + count - 1})";
            worksheet.Cells[rowOff + count, coff - 1].Formula = $"SUM({airingsColLetter}{rowOff}:{airingsColLetter}{rowOff + count - 1})";

            // coff - 3 is the Affinity column.
            MHTableTheme.SetCellRoundedFormat(worksheet, rowOff, coff - 3, rowOff + count, coff - 3);
            MHTableTheme.SetCellMoneyFormat(  worksheet, rowOff, coff - 2, rowOff + count, coff - 2);
            MHTableTheme.SetCellRoundedFormat(worksheet, rowOff, coff - 1, rowOff + count, coff - 1);

            MHTableTheme.SetMainHeaderStyle(worksheet, rowOff + count, colOff, rowOff + count, coff - 1);

            // Term j of a tuple goes to date column coff + j, one per campaign day; a null term
            // leaves the cell empty.
            for (int i = 0; i < count; i++)
            {
                int termCount = channelTuples[i].Terms.Count();
                for (int j = 0; j < termCount; j++)
                    worksheet.Cells[rowOff + i, coff + j].Value = channelTuples[i].Terms[j]?.Spotcode;
            }

            // The calendar width used for the totals, styling and borders comes from the first
            // tuple's term count. Each total adds the LEN of every code in its column, so it
            // counts characters of spot codes, and empty cells add zero.
            for (int i = 0; i < channelTuples[0].Terms.Count(); i++)
            {
                var cellLetter   = ExcelCellAddress.GetColumnLetter(coff + i);
                worksheet.Cells[rowOff + count, coff + i].Formula = $"+SUMPRODUCT(LEN({cellLetter}{rowOff}:{cellLetter}{rowOff + count - 1}))";
            }            

            MHTableTheme.SetMainHeaderStyle(worksheet, rowOff + count, coff, rowOff + count, coff + channelTuples[0].Terms.Count() - 1);
            MHTableTheme.SetCellRoundedFormat(worksheet, rowOff + count, coff, rowOff + count, coff + channelTuples[0].Terms.Count() - 1);

            // The default style covers the tuple rows only. Weekend shading is applied after it so
            // that it wins wherever both set the same properties.
            MHTableTheme.SetCellDefaultStyle(worksheet, rowOff, colOff, rowOff + count - 1, coff + channelTuples[0].Terms.Count() - 1);

            foreach (var colNum in tableInfo.weekendColIndex)
            {
                MHTableTheme.SetCellSecondaryPopStyle(worksheet, rowOff, colNum, rowOff + count - 1, colNum);
            }

            MHTableTheme.SetInnerBorderColor(worksheet, rowOff + count, colOff, rowOff + count, coff + channelTuples[0].Terms.Count() - 1);
        }
    }
}
