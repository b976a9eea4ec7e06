using CampaignEditor.Orders.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CampaignEditor.Orders.Services
{
    /// <summary>
    /// Generates Disney orders by copying the extracted media plan values 1:1 into the
    /// Disney template. Every extracted TV program is written as its own row under its channel group.
    /// </summary>
    public class DisneyOrderGenerator
    {
        // The Disney template has 10 TVC slots on rows 8 through 17, and its date header starts in
        // column H. These constants describe the fixed template layout before rows are inserted.
        private const int FirstTvcRow = 8;
        private const int FirstDateColumn = 8;
        private const int FirstBodyRow = 22;

        private readonly MediaHouseOrderExtractionService _extractionService;

        // The extraction service takes care of workbook layout detection and shared TVC extraction.
        // The Disney generator only overlays the extracted 1:1 rows onto the Disney template.
        public DisneyOrderGenerator(MediaHouseOrderExtractionService extractionService)
        {
            _extractionService = extractionService;
        }

        // Builds a Disney order from the selected 1:1 media plan source and saves the template copy
        // to outputFilePath. Summary and break plans use the same Disney presentation contract.
        public void GenerateOrder(
            string inputFilePath,
            string templateFilePath,
            string outputFilePath,
            OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
        {
            if (!File.Exists(templateFilePath))
                throw new FileNotFoundException("Template file was not found.", templateFilePath);

            var extractedInfo = _extractionService.ExtractOrderInfo(inputFilePath, "DISNEY", source);

            using var package = new ExcelPackage(new FileInfo(templateFilePath));
            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
            if (worksheet == null)
                throw new InvalidOperationException("The selected template does not contain any worksheets.");

            // Quote the exact campaign period before changing the template layout because the
            // generated Dates header starts on the extracted StartDate and ends on EndDate.
            var startDate = DateTime.ParseExact(extractedInfo.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            var endDate = DateTime.ParseExact(extractedInfo.EndDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Whole-day difference, so a same-day campaign gives 0 and every date loop below runs
            // totalDays + 1 times; 01.03 to 31.03 gives 30, filling columns H through AL.
            int totalDays = (endDate - startDate).Days;
            if (totalDays < 0)
                throw new InvalidOperationException("The Disney order end date cannot precede its start date.");
            // TVC rows run from FirstTvcRow (8) through 17 and the month header sits on row 18, so
            // an eleventh TVC would land in the header rows.
            if (extractedInfo.Tvcs.Count > 10)
                throw new InvalidOperationException("The Disney template supports up to 10 TVCs. Additional TVCs would overwrite the date headers.");

            // Replace any stale generated values and resize/copy the Disney date columns before
            // filling headers and rows.
            ClearPreviousOrderData(worksheet, totalDays);
            // Styles are copied from column H, so column H must already hold the template's date
            // styling before any other date column is written.
            CopyDateColumnStyles(worksheet, totalDays, startDate);
            // Row 18 was just given a month name in every date column; merging keeps only the
            // first cell's text of each month span visible.
            MergeMonthHeaders(worksheet, totalDays, startDate);

            // Header metadata and the fixed TVC block are written directly to the left of the
            // channel/date grid so the date values and daily values share the same column axis.
            worksheet.Cells[2, 3].Value = extractedInfo.Client;
            worksheet.Cells[3, 3].Value = extractedInfo.Campaign;
            worksheet.Cells[4, 3].Value = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Month names are abbreviated to at most three upper-case letters, e.g. "Septembar"
            // becomes "SEP"; Math.Min keeps Substring from throwing on an empty name.
            worksheet.Cells[5, 3].Value = GetMonthInSerbian(startDate.Month).ToUpperInvariant().Substring(0, Math.Min(3, GetMonthInSerbian(startDate.Month).Length));
            worksheet.Cells[6, 3].Value = extractedInfo.StartDate;
            worksheet.Cells[7, 3].Value = extractedInfo.EndDate;
            worksheet.Cells[18, FirstDateColumn].Value = GetMonthInSerbian(startDate.Month);

            // Write every TVC letter/name/duration row exactly as extracted. The template column C
            // letters and column A FIC channel markers are part of the fixed Disney workbook layout.
            for (int tvcIndex = 0; tvcIndex < extractedInfo.Tvcs.Count; tvcIndex++)
            {
                var tvc = extractedInfo.Tvcs[tvcIndex];
                worksheet.Cells[FirstTvcRow + tvcIndex, 3].Value = tvc.Letter;
                worksheet.Cells[FirstTvcRow + tvcIndex, 4].Value = tvc.MediaName;
                worksheet.Cells[FirstTvcRow + tvcIndex, 7].Value = tvc.Duration;
            }

            // Each channel group starts its own row block and then emits one row for every
            // extracted TV program in that group.
            int currentRow = FirstBodyRow;
            foreach (var channelGroup in extractedInfo.GroupedTvPrograms)
            {
                // Each channel group uses a bordered spacer row, then the channel name row, then
                // another bordered row, before its program rows begin.
                AddBordersToRow(worksheet, currentRow, bottom: false, totalDays: totalDays);
                currentRow++;
                AddBordersToRow(worksheet, currentRow, bottom: false, totalDays: totalDays);
                worksheet.Cells[currentRow, 2].Value = channelGroup.Key;
                ApplyTahoma(worksheet.Cells[currentRow, 2], 14f, bold: false, center: false);
                AddBordersToRow(worksheet, currentRow + 1, bottom: false, totalDays: totalDays);
                currentRow += 2;

                AddBordersToRow(worksheet, currentRow, bottom: false, totalDays: totalDays);
                foreach (var tvProgram in channelGroup.Value)
                {
                    worksheet.Cells[currentRow, 2].Value = tvProgram.TvShow;
                    ApplyTahoma(worksheet.Cells[currentRow, 2], 14f, bold: false, center: false);
                    worksheet.Cells[currentRow, 3].Value = string.Empty;
                    ApplyTahoma(worksheet.Cells[currentRow, 3], 14f, bold: false, center: true);
                    worksheet.Cells[currentRow, 4].Value = FormatTime(tvProgram.StartTime);
                    ApplyTahoma(worksheet.Cells[currentRow, 4], 14f, bold: false, center: true);
                    worksheet.Cells[currentRow, 5].Value = tvProgram.TimeBand;
                    ApplyTahoma(worksheet.Cells[currentRow, 5], 14f, bold: false, center: true);
                    worksheet.Cells[currentRow, 6].Value = tvProgram.BlockType;
                    ApplyTahoma(worksheet.Cells[currentRow, 6], 14f, bold: false, center: true);

                    // Entries past the campaign length are ignored so no value is written to the
                    // right of the last date column.
                    for (int dayOffset = 0; dayOffset < tvProgram.ScheduledLetters.Count && dayOffset <= totalDays; dayOffset++)
                    {
                        string value = NormalizeScheduledValue(tvProgram.ScheduledLetters[dayOffset]);
                        // Blank entries leave the cell empty but keep its day position, because
                        // dayOffset still advances.
                        if (value == null)
                            continue;

                        var cell = worksheet.Cells[currentRow, FirstDateColumn + dayOffset];
                        cell.Value = value;
                        ApplyTahoma(cell, 14f, bold: true, center: true);
                    }

                    currentRow++;
                    AddBordersToRow(worksheet, currentRow, bottom: false, totalDays: totalDays);
                }

                // Match the Disney sample: the last row of a channel group has a thick bottom border
                // across the visible Channel through Block Type columns.
                for (int column = 2; column <= 6; column++)
                    worksheet.Cells[currentRow, column].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                // AddBordersToRow also sets bottom borders, so for columns 2 through 6 this call
                // already yields Medium; the loop above repeats it.
                AddBordersToRow(worksheet, currentRow, bottom: true, totalDays: totalDays);
                currentRow++;
            }

            // Fill the Dates/Days header cells after the body is generated. Weekend columns use
            // the same shading as the Disney sample, and FIC fills column A in white text.
            for (int dayOffset = 0; dayOffset <= totalDays; dayOffset++)
            {
                var date = startDate.AddDays(dayOffset);
                int column = FirstDateColumn + dayOffset;
                worksheet.Cells[19, column].Value = date;
                worksheet.Cells[20, column].Value = GetTwoLetterEnglishDay(date.DayOfWeek);

                // Shading runs after the body is built because currentRow is only final here;
                // AddBordersToRow filled date cells white, and this pass draws the weekend fill
                // over it.
                for (int row = FirstBodyRow; row < currentRow; row++)
                {
                    worksheet.Cells[row, column].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    if (date.DayOfWeek == DayOfWeek.Sunday || date.DayOfWeek == DayOfWeek.Saturday)
                        SetFill(worksheet.Cells[row, column], WeekendFill);
                }
            }

            for (int row = FirstBodyRow; row < currentRow; row++)
            {
                worksheet.Cells[row, 1].Value = "FIC";
                ApplyTahoma(worksheet.Cells[row, 1], 14f, bold: false, center: false);
                worksheet.Cells[row, 1].Style.Font.Color.SetColor(Color.White);
                SetFill(worksheet.Cells[row, 1], ChannelFill);
            }

            // Remove unused template rows below the final generated row.
            int lastPopulatedRow = worksheet.Dimension?.End.Row ?? currentRow;
            // Rows from currentRow through the sheet's last used row are removed, e.g. currentRow
            // 40 and last row 60 deletes 21 rows.
            if (currentRow <= lastPopulatedRow)
                worksheet.DeleteRow(currentRow, lastPopulatedRow - currentRow + 1);

            var directory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            package.SaveAs(new FileInfo(outputFilePath));
        }

        // Removes old values and formulas from the TVC block, date headers and body of a copied
        // template, and unmerges month header and body merges, so content does not leak between orders.
        private static void ClearPreviousOrderData(ExcelWorksheet worksheet, int totalDays)
        {
            // Without a Dimension only FirstBodyRow is cleared; lastColumn is widened to the new
            // campaign's last date column so stale columns beyond the old layout are also reset.
            int lastRow = worksheet.Dimension?.End.Row ?? FirstBodyRow;
            int lastColumn = Math.Max(worksheet.Dimension?.End.Column ?? FirstDateColumn, FirstDateColumn + totalDays);

            foreach (var address in worksheet.MergedCells.Where(static address => !string.IsNullOrWhiteSpace(address)).Where(address =>
            {
                var mergedCell = worksheet.Cells[address];
                // Unmerges only month merges on row 18 from the date columns on, plus any merge
                // starting in the body; TVC and metadata merges above row 18 stay.
                return mergedCell.Start.Row == 18 && mergedCell.End.Row == 18 && mergedCell.Start.Column >= FirstDateColumn
                    || mergedCell.Start.Row >= FirstBodyRow;
            }).ToList())
            {
                worksheet.Cells[address].Merge = false;
            }

            for (int tvcRow = FirstTvcRow; tvcRow <= 17; tvcRow++)
            {
                ClearCell(worksheet, tvcRow, 3);
                ClearCell(worksheet, tvcRow, 4);
                ClearCell(worksheet, tvcRow, 7);
            }

            for (int dateRow = 18; dateRow <= 20; dateRow++)
            {
                for (int column = FirstDateColumn; column <= lastColumn; column++)
                    ClearCell(worksheet, dateRow, column);
            }

            for (int row = FirstBodyRow; row <= lastRow; row++)
            {
                worksheet.Row(row).Hidden = false;
                for (int column = 1; column <= lastColumn; column++)
                    ClearCell(worksheet, row, column);
            }
        }

        // Clears both the formula and the value of a single template cell.
        private static void ClearCell(ExcelWorksheet worksheet, int row, int column)
        {
            var cell = worksheet.Cells[row, column];
            // The formula is cleared before the value so a template formula does not refill the
            // cell on recalculation.
            cell.Formula = string.Empty;
            cell.Value = null;
        }

        // Copies the fixed date-column layout to every extracted day, including width and label
        // shading. This lets orders span any campaign length while still looking like Disney's sample.
        private static void CopyDateColumnStyles(ExcelWorksheet worksheet, int totalDays, DateTime startDate)
        {
            var sourceStyleIds = new int[22];
            for (int row = 1; row <= 21; row++)
                sourceStyleIds[row] = worksheet.Cells[row, FirstDateColumn].StyleID;

            for (int dayOffset = 0; dayOffset <= totalDays; dayOffset++)
            {
                int column = FirstDateColumn + dayOffset;
                var date = startDate.AddDays(dayOffset);
                // Rows 1 through 21 copy column H's style as it was before any weekend shading,
                // so column H is the source and is overwritten by itself first.
                for (int row = 1; row <= 21; row++)
                    worksheet.Cells[row, column].StyleID = sourceStyleIds[row];

                worksheet.Column(column).Width = DateColumnWidth;
                worksheet.Cells[18, column].Value = GetMonthInSerbian(date.Month);

                if (date.DayOfWeek == DayOfWeek.Sunday || date.DayOfWeek == DayOfWeek.Saturday)
                {
                    // Weekend shading covers rows 2 through 17 here; body rows are shaded later in
                    // GenerateOrder.
                    for (int row = 2; row <= 17; row++)
                        SetFill(worksheet.Cells[row, column], Color.FromArgb(231, 230, 230));
                }
            }
        }

        // Adds month-spanning merges across row 18 after copying values. The template can receive
        // multiple campaign months, so this recalculates the final merged month ranges.
        private static void MergeMonthHeaders(ExcelWorksheet worksheet, int totalDays, DateTime startDate)
        {
            // Any old row 18 merge must go before new ranges are merged, since overlapping merges
            // are rejected by EPPlus.
            foreach (var address in worksheet.MergedCells.Where(static address => !string.IsNullOrWhiteSpace(address)).Where(address =>
            {
                var mergedCell = worksheet.Cells[address];
                return mergedCell.Start.Row == 18 && mergedCell.End.Row == 18 && mergedCell.Start.Column >= FirstDateColumn;
            }).ToList())
            {
                worksheet.Cells[address].Merge = false;
            }

            int currentMonth = startDate.Month;
            int startColumn = FirstDateColumn;
            for (int dayOffset = 0; dayOffset <= totalDays; dayOffset++)
            {
                var date = startDate.AddDays(dayOffset);
                // A month change closes the previous span at the column before this date, e.g.
                // start 28.01 closes January over columns H through K when 01.02 is reached at
                // offset 4.
                if (date.Month != currentMonth)
                {
                    worksheet.Cells[18, startColumn, 18, FirstDateColumn + dayOffset - 1].Merge = true;
                    currentMonth = date.Month;
                    startColumn = FirstDateColumn + dayOffset;
                }
            }

            // The last month span always closes at the final date column, which also covers a
            // campaign inside one month.
            worksheet.Cells[18, startColumn, 18, FirstDateColumn + totalDays].Merge = true;
        }

        // Applies the table borders for every column from B through the last generated date.
        // Columns B through G get the row fill seen in the Disney sample; date columns stay white.
        private static void AddBordersToRow(ExcelWorksheet worksheet, int row, bool bottom, int totalDays)
        {
            // Borders reach the wider of the sheet's used width and the last date column, so
            // template columns beyond the campaign get table borders too.
            int lastColumn = Math.Max(worksheet.Dimension?.End.Column ?? FirstDateColumn, FirstDateColumn + totalDays);
            for (int column = 2; column <= lastColumn; column++)
            {
                var cell = worksheet.Cells[row, column];
                cell.Style.Border.Left.Style = column == 7
                    ? ExcelBorderStyle.Medium  // Duration column keeps a heavier left border in the sample.
                    : ExcelBorderStyle.Thin;
                // Every column from 6 onward, date columns included, gets a Medium right border.
                cell.Style.Border.Right.Style = column >= 6
                    ? ExcelBorderStyle.Medium  // Block Type separates the TV columns from date columns.
                    : ExcelBorderStyle.Thin;
                cell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                cell.Style.Border.Bottom.Style = bottom
                    ? ExcelBorderStyle.Medium  // Close every channel group with a heavier bottom border.
                    : ExcelBorderStyle.Thin;
                SetFill(cell, column < FirstDateColumn ? RowFill : Color.White);
            }
        }

        // Font helper used by metadata, TVC rows, program rows, and date headers so generated text
        // matches the Disney workbook's Tahoma sheet styling.
        private static void ApplyTahoma(ExcelRange cell, float size, bool bold, bool center)
        {
            cell.Style.Font.Name = "Tahoma";
            cell.Style.Font.Size = size;
            cell.Style.Font.Bold = bold;
            if (center)
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        // Small fill helper that keeps EPPlus fill initialization consistent across generated cells.
        private static void SetFill(ExcelRange cell, Color color)
        {
            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(color);
            // Pattern and background colors are both set so a solid fill shows the same color
            // whichever one a reader uses.
            cell.Style.Fill.PatternColor.SetColor(color);
        }

        // Formats the Disney TimeSlot / Time column. EPPlus exposes workbook times as DateTime,
        // TimeSpan, or an OADate double depending on workbook source, so handle all ingestion shapes.
        private static string FormatTime(object value) => value switch
        {
            DateTime dateValue => dateValue.ToString("HH:mm", CultureInfo.InvariantCulture),
            TimeSpan spanValue => $"{(int)spanValue.TotalHours:00}:{spanValue.Minutes:00}",
            double oaValue => DateTime.FromOADate(oaValue).ToString("HH:mm", CultureInfo.InvariantCulture),
            _ => value?.ToString()?.Trim() ?? string.Empty
        };

        // Disney body cells are pass-through scheduled values. We deliberately keep whatever text
        // the extractor captured instead of deriving a new color or count from the coordinates.
        private static string NormalizeScheduledValue(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        // The Disney sample uses Serbian month names in the template's month label rows.
        private static string GetMonthInSerbian(int month) => month switch
        {
            1 => "Januar",
            2 => "Februar",
            3 => "Mart",
            4 => "April",
            5 => "Maj",
            6 => "Jun",
            7 => "Jul",
            8 => "Avgust",
            9 => "Septembar",
            10 => "Oktobar",
            11 => "Novembar",
            12 => "Decembar",
            _ => string.Empty
        };

        // The Disney date rows use two-letter English weekday labels.
        private static string GetTwoLetterEnglishDay(DayOfWeek dayOfWeek) => dayOfWeek switch
        {
            DayOfWeek.Monday => "Mo",
            DayOfWeek.Tuesday => "Tu",
            DayOfWeek.Wednesday => "We",
            DayOfWeek.Thursday => "Th",
            DayOfWeek.Friday => "Fr",
            DayOfWeek.Saturday => "Sa",
            DayOfWeek.Sunday => "Su",
            _ => string.Empty
        };

        // Fixed Disney fills and date column width.
        private static readonly Color WeekendFill = Color.FromArgb(217, 217, 217);
        private static readonly Color ChannelFill = Color.FromArgb(192, 0, 0);
        private static readonly Color RowFill = Color.FromArgb(248, 248, 248);
        private const double DateColumnWidth = 4.67;
    }
}
