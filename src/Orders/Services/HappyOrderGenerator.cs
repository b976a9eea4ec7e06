using CampaignEditor.Orders.Models;
using OfficeOpenXml;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CampaignEditor.Orders.Services
{
    /// <summary>
    /// Generates Happy Television orders by mapping extracted 5-minute media-plan rows onto the
    /// fixed Happy template. Each plan coordinate is resolved to a day column and a 5-minute time row.
    /// </summary>
    public class HappyOrderGenerator
    {
        // The Happy template uses fixed row anchors for its editable metadata, TVC block, and the
        // 5-minute time rows on the Order sheet.
        private const int FirstTvcRow = 13;
        private const int FirstTimeRow = 29;
        private const int LastTimeRow = 67;
        private const int TimeColumn = 2;
        private const int FirstDateColumn = 5;

        private readonly MediaHouseOrderExtractionService _extractionService;

        // The shared media-house extraction service does the workbook format detection and returns
        // client/campaign/TVC/date-plan rows before this generator touches the Happy template.
        public HappyOrderGenerator(MediaHouseOrderExtractionService extractionService)
        {
            _extractionService = extractionService;
        }

        // Writes one placed Happy order for selectedMonthStart. Plan rows are routed by scheduled
        // day offsets relative to the extracted campaign start date.
        public void GenerateOrder(
            string inputFilePath,
            string templateFilePath,
            string outputFilePath,
            DateTime selectedMonthStart,
            OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
        {
            if (!File.Exists(templateFilePath))
                throw new FileNotFoundException("Template file was not found.", templateFilePath);

            var extractedInfo = _extractionService.ExtractOrderInfo(inputFilePath, "HAPPY", source);

            using var package = new ExcelPackage(new FileInfo(templateFilePath));
            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
            if (worksheet == null)
                throw new InvalidOperationException("The selected template does not contain any worksheets.");

            // Header metadata is a direct pass-through write.
            worksheet.Cells[4, 2].Value = extractedInfo.Client;
            worksheet.Cells[5, 2].Value = extractedInfo.Campaign;

            // The TVC block is repopulated in the order supplied by the general media-house extractor.
            for (int tvcIndex = 0; tvcIndex < extractedInfo.Tvcs.Count; tvcIndex++)
            {
                var tvc = extractedInfo.Tvcs[tvcIndex];
                worksheet.Cells[FirstTvcRow + tvcIndex, 1].Value = tvc.MediaName;
                worksheet.Cells[FirstTvcRow + tvcIndex, 2].Value = tvc.Duration;
                worksheet.Cells[FirstTvcRow + tvcIndex, 3].Value = extractedInfo.Campaign;
                worksheet.Cells[FirstTvcRow + tvcIndex, 4].Value = tvc.Letter;
            }

            // This code walks the selected calendar month while comparing against the source
            // campaign start. calendarDayOffset selects the Happy column and, shifted by the campaign
            // start, the ScheduledLetters entry.
            var monthStart = new DateTime(selectedMonthStart.Year, selectedMonthStart.Month, 1);
            var monthEnd = new DateTime(monthStart.Year, monthStart.Month, DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
            var campaignStart = DateTime.ParseExact(extractedInfo.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Negative when the month starts before the campaign; e.g. campaign start 15.03 and
            // month 01.03 gives -14, so the first 14 calendar days are skipped.
            int dayOffsetFromCampaignStart = (monthStart - campaignStart).Days;

            bool hasVisibleOrders = false;
            // These start inverted and are replaced by the first placed value, ruled by
            // hasVisibleOrders.
            var firstVisibleOrderDate = monthEnd;
            var lastVisibleOrderDate = monthStart;

            foreach (var tvProgram in extractedInfo.TvPrograms)
            {
                // Programs whose time has no matching template row within the search window are
                // skipped entirely.
                int? targetRow = FindCorrespondingRowToTimestamp(FormatEmissionStart(tvProgram.StartTime), worksheet);
                if (targetRow == null)
                    continue;

                for (int calendarDayOffset = 0; calendarDayOffset <= (monthEnd - monthStart).Days; calendarDayOffset++)
                {
                    int scheduledDayOffset = calendarDayOffset + dayOffsetFromCampaignStart;
                    if (scheduledDayOffset < 0)
                        continue;

                    // ScheduledLetters is indexed from campaign start, so once past its end no
                    // later day in the month can have a value.
                    if (scheduledDayOffset >= tvProgram.ScheduledLetters.Count)
                        break;

                    var value = NormalizeScheduledValue(tvProgram.ScheduledLetters[scheduledDayOffset]);
                    if (value == null)
                        continue;

                    var calendarDate = monthStart.AddDays(calendarDayOffset);
                    if (!hasVisibleOrders || calendarDate < firstVisibleOrderDate)
                        firstVisibleOrderDate = calendarDate;

                    if (!hasVisibleOrders || calendarDate > lastVisibleOrderDate)
                        lastVisibleOrderDate = calendarDate;

                    hasVisibleOrders = true;
                    // Each placed value is checked against filled text and colored cells, so a
                    // later program in the same slot moves to a neighbouring free row.
                    MoveIfBlocked(worksheet.Cells[targetRow.Value, FirstDateColumn + calendarDayOffset], value);
                }
            }

            // With no placed values both period cells show the first day of the month.
            worksheet.Cells[8, 2].Value = (hasVisibleOrders ? firstVisibleOrderDate : monthStart).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            worksheet.Cells[9, 2].Value = (hasVisibleOrders ? lastVisibleOrderDate : monthStart).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

            var directory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            package.SaveAs(new FileInfo(outputFilePath));
        }

        // Converts a plan timestamp into the first usable template row by walking five minutes
        // forward whenever the exact minute is not present in column B. Two hours is the sanity cap.
        private static int? FindCorrespondingRowToTimestamp(string timestamp, ExcelWorksheet worksheet)
        {
            var candidate = timestamp;
            if (string.IsNullOrWhiteSpace(timestamp))
                return null;

            if (!timestamp.Contains(':'))
                return FindRowInColumnWithValueAndMinRow(timestamp, TimeColumn, FirstTimeRow, worksheet);

            // The cap compares raw hour numbers, so searching from 23:55 stops once the key
            // reaches 26:00.
            int originalHour = GetHourComponent(timestamp);

            while (true)
            {
                var row = FindRowInColumnWithValueAndMinRow(candidate, TimeColumn, FirstTimeRow, worksheet);
                if (row != null)
                    return row.Value;

                candidate = IncrementTimeByFiveMinutes(candidate);
                // Stops after the hour passes original + 2, e.g. from 20:17 keys run up to 22:57
                // before giving up.
                if (GetHourComponent(candidate) > originalHour + 2)
                    break;
            }

            return null;
        }

        // Returns the first row at or below minRow whose trimmed displayed text in the given column
        // equals the searched text exactly.
        private static int? FindRowInColumnWithValueAndMinRow(string text, int column, int minRow, ExcelWorksheet worksheet)
        {
            int lastRow = worksheet.Dimension?.End.Row ?? minRow;

            for (int row = minRow; row <= lastRow; row++)
            {
                // Text is the displayed cell text, so the template's time cells must display
                // exactly in HH:mm with the same hour notation.
                var cellText = worksheet.Cells[row, column].Text?.Trim() ?? string.Empty;
                if (string.Equals(cellText, text, StringComparison.Ordinal))
                    return row;
            }

            return null;
        }

        // Normalizes source emission-window values to the template's HH:mm key format. EPPlus can
        // return DateTime, TimeSpan, or OADate depending on how Excel stores the time cell. Hours
        // before 06:00 are counted as the previous broadcast day (24-29).
        private static string FormatEmissionStart(object value)
        {
            string initial = value switch
            {
                DateTime dateValue => dateValue.ToString("HH:mm", CultureInfo.InvariantCulture),
                TimeSpan spanValue => $"{(int)spanValue.TotalHours:00}:{spanValue.Minutes:00}",
                double oaValue => DateTime.FromOADate(oaValue).ToString("HH:mm", CultureInfo.InvariantCulture),
                _ => value?.ToString()?.Trim() ?? string.Empty
            };

            // Non-time text is returned unchanged and will only match a template row holding
            // identical text.
            if (string.IsNullOrWhiteSpace(initial) || !initial.Contains(':'))
                return initial;

            var parts = initial.Split(':');
            int hour = int.Parse(parts[0], CultureInfo.InvariantCulture);
            int minute = int.Parse(parts[1], CultureInfo.InvariantCulture);

            if (hour < 6)
                hour += 24;

            return $"{hour:00}:{minute:00}";
        }

        // Adds five minutes to an HH:mm key. Hours keep counting past 23 so the extended
        // broadcast-day notation stays consistent.
        private static string IncrementTimeByFiveMinutes(string timeText)
        {
            int hour = GetHourComponent(timeText);
            int minute = int.Parse(timeText.Split(':')[1], CultureInfo.InvariantCulture);
            var current = new DateTime(2000, 1, 1).AddHours(hour).AddMinutes(minute);
            var next = current.AddMinutes(5);
            // Floor of total hours keeps the counter past 23, e.g. 23:55 becomes 24:00 and not
            // 00:00.
            int normalizedHour = (int)Math.Floor((next - new DateTime(2000, 1, 1)).TotalHours);
            return $"{normalizedHour:00}:{next.Minute:00}";
        }

        // Extracts the hour portion from HH:mm so the search can stop after two hours.
        // Splitting on ':' is reliable here because every normalized cell key is HH:mm.
        private static int GetHourComponent(string timeText) =>
            int.Parse(timeText.Split(':')[0], CultureInfo.InvariantCulture);

        // Happy scheduled chips are pass-through values from the extractor. The Happy template only
        // interprets blank cells and occupied time-row slots, so do not reshape the chip text here.
        private static string NormalizeScheduledValue(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        // The Happy workbook has precolored day cells; a collision is moved to the nearest free row
        // within the time grid, checking below before above, so values do not overwrite each other.
        private static void MoveIfBlocked(ExcelRange cell, string value)
        {
            if (!IsBlockedCell(cell))
            {
                cell.Value = value;
                return;
            }

            // The search reach is the larger distance to either edge of the time grid, so every
            // grid row can be tried.
            var range = Math.Max(cell.Start.Row - FirstTimeRow, LastTimeRow - cell.Start.Row);
            for (int offset = 1; offset <= range; offset++)
            {
                // Below is checked before above at each distance, so ties go to the later time
                // row.
                if (cell.Start.Row + offset <= LastTimeRow)
                {
                    var candidate = cell.Worksheet.Cells[cell.Start.Row + offset, cell.Start.Column];
                    if (!IsBlockedCell(candidate))
                    {
                        candidate.Value = value;
                        return;
                    }
                }

                if (cell.Start.Row - offset >= FirstTimeRow)
                {
                    var candidate = cell.Worksheet.Cells[cell.Start.Row - offset, cell.Start.Column];
                    if (!IsBlockedCell(candidate))
                    {
                        candidate.Value = value;
                        return;
                    }
                }
            }

            // When every grid row in the column is blocked, the value is written to the original
            // cell over its content.
            cell.Value = value;
        }

        // The Happy template has time and day cells with background fills. A cell is available only
        // if it is genuinely empty after checking both displayed text and fill color.
        private static bool IsBlockedCell(ExcelRange cell)
        {
            if (!string.IsNullOrWhiteSpace(cell.Text))
                return true;

            var fill = cell.Style.Fill;
            if (fill.PatternType == OfficeOpenXml.Style.ExcelFillStyle.None)
                return false;

            // Only a background or pattern color other than white (opaque or transparent alpha)
            // counts as blocked; a fill with no RGB value counts as free.
            var colorText = fill.BackgroundColor.Rgb ?? fill.PatternColor.Rgb;
            if (string.IsNullOrWhiteSpace(colorText))
                return false;

            return !string.Equals(colorText, "FFFFFFFF", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(colorText, "00FFFFFF", StringComparison.OrdinalIgnoreCase);
        }
    }
}
