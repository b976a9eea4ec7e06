/*
 * Fills an Excel order template for one calendar month from media-plan data that the extraction
 * service returns for the "KURIR_TV" key. GenerateOrder loads the template's first worksheet and
 * writes the header cells. It then runs the copy section, calendar headers, grid clearing and grid
 * population in that order, and saves the result to the output path. Population maps each
 * program's per-day scheduled letters onto template rows by comparing break and start times with
 * each row's interval and time cells, filtered by the weekday group in column 3. Blocked (filled)
 * cells push a value to the nearest free row, and values already in a cell are merged with "/".
 * Times before 06:00 count as after midnight throughout (hours + 24).
 */
using CampaignEditor.Orders.Models;
using OfficeOpenXml;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CampaignEditor.Orders.Services
{
    public class KurirTvOrderGenerator
    {
        /// <summary>
        /// Fixed template layout: header values go in column 3 of rows 5–7, copy rows are 10–19,
        /// program rows are 24–56, and day columns start at column 6, one column per day of the
        /// month.
        /// </summary>
        private const int ClientRow = 5;
        private const int CampaignRow = 6;
        private const int PeriodRow = 7;
        private const int FirstCopyRow = 10;
        private const int LastCopyRow = 19;
        private const int FirstProgramRow = 24;
        private const int LastProgramRow = 56;
        private const int IntervalColumn = 4;
        private const int TimeColumn = 5;
        private const int FirstDateColumn = 6;

        private readonly MediaHouseOrderExtractionService _extractionService;

        public KurirTvOrderGenerator(MediaHouseOrderExtractionService extractionService)
        {
            _extractionService = extractionService;
        }

        /// <summary>
        /// Only the year and month of selectedMonthStart are used. The source value is passed
        /// through to extraction unchanged.
        /// </summary>
        public void GenerateOrder(string inputFilePath, string templateFilePath, string outputFilePath, DateTime selectedMonthStart, OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
        {
            if (!File.Exists(templateFilePath))
            {
                throw new FileNotFoundException("Template file was not found.", templateFilePath);
            }

            var extractionInfo = _extractionService.ExtractOrderInfo(inputFilePath, "KURIR_TV", source);

            using var package = new ExcelPackage(new FileInfo(templateFilePath));
            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
            if (worksheet is null)
            {
                throw new InvalidOperationException("The selected template does not contain any worksheets.");
            }

            var monthStart = new DateTime(selectedMonthStart.Year, selectedMonthStart.Month, 1);
            var monthEnd = new DateTime(monthStart.Year, monthStart.Month, DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
            // The plan's StartDate must be in dd.MM.yyyy form, or ParseExact throws a
            // FormatException before anything is written.
            var rawStartDate = DateTime.ParseExact(extractionInfo.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Offset from the plan start to the first day of the chosen month, used to index each
            // program's ScheduledLetters. For example, a plan starting 25.03 with April chosen
            // gives 7, so 1 April reads index 7. A plan starting after the month start gives a
            // negative value.
            var daysBetweenStarts = (monthStart - rawStartDate).Days;

            worksheet.Cells[ClientRow, 3].Value = extractionInfo.Client;
            worksheet.Cells[CampaignRow, 3].Value = extractionInfo.Campaign;
            worksheet.Cells[PeriodRow, 3].Value = $"{monthStart:dd.MM.yyyy}-{monthEnd:dd.MM.yyyy}";

            // Clearing must run before population, because MergeScheduledValue merges into
            // whatever text a cell already shows, so leftover template values would be combined
            // with the new ones.
            PopulateCopySection(worksheet, extractionInfo);
            PopulateCalendarHeaders(worksheet, monthStart, monthEnd);
            ClearScheduleGrid(worksheet, monthStart, monthEnd);
            PopulateScheduleGrid(worksheet, extractionInfo, monthStart, monthEnd, daysBetweenStarts);

            // A bare file name yields an empty directory, so creation is skipped and the file is
            // saved relative to the current directory.
            var outputDirectory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            package.SaveAs(new FileInfo(outputFilePath));
        }

        /// <summary>
        /// First resets all ten copy rows to a blank name and duration with the default letter,
        /// then writes at most ten TVCs in list order. Entries past row 19 are dropped, and a blank
        /// Letter falls back to the row's default.
        /// </summary>
        private static void PopulateCopySection(ExcelWorksheet worksheet, OrderExtractionInfo info)
        {
            for (var row = FirstCopyRow; row <= LastCopyRow; row++)
            {
                worksheet.Cells[row, 2].Value = null;
                worksheet.Cells[row, 3].Value = GetExpectedLetter(row);
                worksheet.Cells[row, 4].Value = null;
            }

            for (var index = 0; index < info.Tvcs.Count && FirstCopyRow + index <= LastCopyRow; index++)
            {
                var tvc = info.Tvcs[index];
                var row = FirstCopyRow + index;

                worksheet.Cells[row, 2].Value = tvc.MediaName;
                worksheet.Cells[row, 3].Value = !string.IsNullOrWhiteSpace(tvc.Letter) ? tvc.Letter : GetExpectedLetter(row);
                worksheet.Cells[row, 4].Value = tvc.Duration;
            }
        }

        /// <summary>
        /// Maps a copy row to its position letter: row 10 gives "A" and row 19 gives "J". Offsets
        /// outside 0–25 give an empty string.
        /// </summary>
        private static string GetExpectedLetter(int row)
        {
            var index = row - FirstCopyRow;
            return index is >= 0 and < 26 ? ((char)('A' + index)).ToString() : string.Empty;
        }

        /// <summary>
        /// Writes the month start in row 21 and one date per day in row 23. The offset to the last
        /// day is inclusive, so a 30-day month fills columns 6–35.
        /// </summary>
        private static void PopulateCalendarHeaders(ExcelWorksheet worksheet, DateTime monthStart, DateTime monthEnd)
        {
            worksheet.Cells[FirstProgramRow - 3, FirstDateColumn].Value = monthStart;
            var daysInMonth = (monthEnd - monthStart).Days;
            for (var dayOffset = 0; dayOffset <= daysInMonth; dayOffset++)
            {
                var dayValue = monthStart.AddDays(dayOffset);
                worksheet.Cells[FirstProgramRow - 1, FirstDateColumn + dayOffset].Value = dayValue;
            }
        }

        /// <summary>
        /// Only values are cleared. Fill styles stay, and IsUnavailableCell depends on them to
        /// detect blocked cells.
        /// </summary>
        private static void ClearScheduleGrid(ExcelWorksheet worksheet, DateTime monthStart, DateTime monthEnd)
        {
            var daysInMonth = (monthEnd - monthStart).Days;

            for (var row = FirstProgramRow; row <= LastProgramRow; row++)
            {
                for (var dayOffset = 0; dayOffset <= daysInMonth; dayOffset++)
                {

                    worksheet.Cells[row, FirstDateColumn + dayOffset].Value = null;
                }

            }
        }

        /// <summary>
        /// For each program and each day of the month, reads the plan letter for that day, finds a
        /// template row for the program's time, and writes the letter into that row's day column.
        /// </summary>
        private static void PopulateScheduleGrid(
            ExcelWorksheet worksheet,
            OrderExtractionInfo info,
            DateTime monthStart,
            DateTime monthEnd,
            int daysBetweenStarts)
        {
            var daysInMonth = (monthEnd - monthStart).Days;

            foreach (var program in info.TvPrograms)
            {
                for (var dayOffset = 0; dayOffset <= daysInMonth; dayOffset++)
                {
                    var rawDayOffset = dayOffset + daysBetweenStarts;
                    // The plan has not started yet on this day, so later days may still fall
                    // inside it.
                    if (rawDayOffset < 0)
                    {
                        continue;
                    }

                    // Past the end of this program's schedule, every later day is also out of
                    // range, so the day loop stops.
                    if (rawDayOffset >= program.ScheduledLetters.Count)
                    {
                        break;
                    }

                    var normalizedValue = NormalizeScheduledValue(program.ScheduledLetters[rawDayOffset]);
                    if (normalizedValue is null)
                    {
                        continue;
                    }

                    var templateDate = monthStart.AddDays(dayOffset);
                    var targetRow = FindCorrespondingRow(program, templateDate, worksheet);
                    if (targetRow is null)
                    {
                        continue;
                    }

                    var targetCell = worksheet.Cells[targetRow.Value, FirstDateColumn + dayOffset];
                    MoveIfBlocked(targetCell, normalizedValue);
                }
            }
        }

        /// <summary>
        /// Uses a three-level fallback. It first tries rows whose interval contains the time and
        /// whose day group fits the date, then the same without the day-group filter, and finally
        /// the nearest row by time alone. It returns null only if the break time cannot be parsed
        /// or no row has a parsable time.
        /// </summary>
        private static int? FindCorrespondingRow(OrderTvProgramInfo program, DateTime scheduledDate, ExcelWorksheet worksheet)
        {
            var breakTime = ResolveBreakTime(program);

            if (!TryParseTimestampToMinutes(breakTime, out var breakMinutes))
            {
                return null;
            }

            int? startMinutes = null;
            if (TryParseTimestampToMinutes(FormatEmissionStart(program.StartTime), out var parsedStartMinutes))
            {
                startMinutes = parsedStartMinutes;
            }

            var exactRow = FindBestMatchingRow(breakMinutes, startMinutes, scheduledDate, worksheet, requireMatchingDayGroup: true);
            if (exactRow is not null)
            {
                return exactRow;
            }

            var intervalRow = FindBestMatchingRow(breakMinutes, startMinutes, scheduledDate, worksheet, requireMatchingDayGroup: false);
            if (intervalRow is not null)
            {
                return intervalRow;
            }

            return FindClosestRowToTimestamp(breakTime, scheduledDate, worksheet);
        }

        /// <summary>
        /// A row is a candidate if its interval cell contains the break time or the start time.
        /// Among candidates, it picks the row whose time cell is closest to the break time, and on
        /// a tie the earlier row wins because the comparison is strict. For example, with a break
        /// at 21:40, rows timed 21:30 and 22:00 give distances 10 and 20, so the 21:30 row is
        /// chosen.
        /// </summary>
        private static int? FindBestMatchingRow(
            int breakMinutes,
            int? startMinutes,
            DateTime scheduledDate,
            ExcelWorksheet worksheet,
            bool requireMatchingDayGroup)
        {
            // Limits the scan to the sheet's used range. An empty sheet (null Dimension) scans up
            // to row 56.
            var lastRow = Math.Min(LastProgramRow, worksheet.Dimension?.End.Row ?? LastProgramRow);
            int? bestRow = null;
            var bestDistance = int.MaxValue;

            for (var row = FirstProgramRow; row <= lastRow; row++)
            {
                var dayGroup = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty;
                if (requireMatchingDayGroup && !IsDateCompatibleWithTemplateDayGroup(scheduledDate, dayGroup))
                {
                    continue;
                }

                var intervalText = worksheet.Cells[row, IntervalColumn].Text?.Trim() ?? string.Empty;
                var containsBreak = IsTimestampWithinInterval(breakMinutes, intervalText);
                var containsStart = startMinutes.HasValue && IsTimestampWithinInterval(startMinutes.Value, intervalText);

                if (!containsBreak && !containsStart)
                {
                    continue;
                }

                var rowTimeText = FormatEmissionStart(worksheet.Cells[row, TimeColumn].Value);
                if (!TryParseTimestampToMinutes(rowTimeText, out var rowMinutes))
                {
                    continue;
                }

                // Distance is always measured from the break time, even when the row matched only
                // on the start time.
                var distance = Math.Abs(rowMinutes - breakMinutes);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestRow = row;
                }
            }

            return bestRow;
        }

        /// <summary>
        /// Ignores intervals. It tracks both the nearest row overall and the nearest row whose day
        /// group fits the date, and prefers the latter when one exists.
        /// </summary>
        private static int? FindClosestRowToTimestamp(string timestamp, DateTime scheduledDate, ExcelWorksheet worksheet)
        {
            if (!TryParseTimestampToMinutes(timestamp, out var targetMinutes))
            {
                return null;
            }

            var lastRow = Math.Min(LastProgramRow, worksheet.Dimension?.End.Row ?? LastProgramRow);
            int? bestMatchingDayRow = null;
            var bestMatchingDayDistance = int.MaxValue;
            int? bestAnyRow = null;
            var bestAnyDistance = int.MaxValue;

            for (var row = FirstProgramRow; row <= lastRow; row++)
            {
                var rowTimeText = FormatEmissionStart(worksheet.Cells[row, TimeColumn].Value);
                if (!TryParseTimestampToMinutes(rowTimeText, out var rowMinutes))
                {
                    continue;
                }

                var distance = Math.Abs(rowMinutes - targetMinutes);
                if (distance < bestAnyDistance)
                {
                    bestAnyDistance = distance;
                    bestAnyRow = row;
                }

                var dayGroup = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty;
                if (!IsDateCompatibleWithTemplateDayGroup(scheduledDate, dayGroup))
                {
                    continue;
                }

                if (distance < bestMatchingDayDistance)
                {
                    bestMatchingDayDistance = distance;
                    bestMatchingDayRow = row;
                }
            }

            return bestMatchingDayRow ?? bestAnyRow;
        }

        /// <summary>
        /// The interval is half-open, so the start is included and the end is excluded. Because the
        /// parser already moves hours below 6 past midnight, "23:00-01:00" becomes 1380–1500
        /// without wrapping. Wrapping applies to cases like "05:00-07:00": that gives 1740–420, the
        /// end becomes 1860, and 06:30 (390) is shifted to 1830, which lies inside the range.
        /// </summary>
        private static bool IsTimestampWithinInterval(int timestampMinutes, string intervalText)
        {
            if (!TryParseTemplateInterval(intervalText, out var startMinutes, out var endMinutes))
            {
                return false;
            }

            var normalizedTimestamp = timestampMinutes;
            if (endMinutes < startMinutes)
            {
                endMinutes += 24 * 60;
                if (normalizedTimestamp < startMinutes)
                {
                    normalizedTimestamp += 24 * 60;
                }
            }

            return normalizedTimestamp >= startMinutes && normalizedTimestamp < endMinutes;
        }

        /// <summary>
        /// Expects exactly two non-empty parts around '-'. For example, "21:00 - 22:30" gives 1260
        /// and 1350. A missing or extra part returns false with both outputs zero.
        /// </summary>
        private static bool TryParseTemplateInterval(string intervalText, out int startMinutes, out int endMinutes)
        {
            startMinutes = 0;
            endMinutes = 0;

            if (string.IsNullOrWhiteSpace(intervalText))
            {
                return false;
            }

            var parts = intervalText.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            return TryParseTimestampToMinutes(parts[0], out startMinutes)
                   && TryParseTimestampToMinutes(parts[1], out endMinutes);
        }

        /// <summary>
        /// A blank group or any unrecognised text matches every date. The four known groups are
        /// compared case-insensitively: "pon-pet" allows weekdays, "sub-ned" allows Saturday and
        /// Sunday, "pon-sub" allows every day but Sunday, and "pon-ned" allows all days.
        /// </summary>
        private static bool IsDateCompatibleWithTemplateDayGroup(DateTime scheduledDate, string dayGroup)
        {
            if (string.IsNullOrWhiteSpace(dayGroup))
            {
                return true;
            }

            var normalized = dayGroup.Trim().ToLowerInvariant();
            var isWeekend = scheduledDate.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

            return normalized switch
            {
                "pon-pet" => !isWeekend,
                "sub-ned" => isWeekend,
                "pon-sub" => scheduledDate.DayOfWeek != DayOfWeek.Sunday,
                "pon-ned" => true,
                _ => true
            };
        }

        /// <summary>
        /// Accepts '.' or ':' as the separator and needs exactly two integer parts, so "21:30:00"
        /// fails. Hours below 6 become 24–29, which makes "01.15" and "25:15" both give 1515.
        /// Minutes are not range-checked.
        /// </summary>
        private static bool TryParseTimestampToMinutes(string timeText, out int totalMinutes)
        {
            totalMinutes = 0;
            if (string.IsNullOrWhiteSpace(timeText))
            {
                return false;
            }

            var parts = timeText.Trim().Replace('.', ':').Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
            {
                return false;
            }

            if (hours < 6)
            {
                hours += 24;
            }

            totalMinutes = hours * 60 + minutes;
            return true;
        }

        /// <summary>
        /// Searches outward from the original row within rows 24–56, trying one row down and then
        /// one row up at each distance. maxSteps is the larger distance to either edge, so every
        /// program row gets checked. For example, if row 30 and row 31 are blocked and row 29 is
        /// free, the value goes to row 29. If every row is blocked, the value is still merged into
        /// the original cell.
        /// </summary>
        private static void MoveIfBlocked(ExcelRange cell, string value)
        {
            if (!IsUnavailableCell(cell))
            {
                MergeScheduledValue(cell, value);
                return;
            }

            var maxSteps = Math.Max(cell.Start.Row - FirstProgramRow, LastProgramRow - cell.Start.Row);
            for (var step = 1; step <= maxSteps; step++)
            {
                var downRow = cell.Start.Row + step;
                if (downRow <= LastProgramRow)
                {
                    var downCell = cell.Worksheet.Cells[downRow, cell.Start.Column];
                    if (!IsUnavailableCell(downCell))
                    {
                        MergeScheduledValue(downCell, value);
                        return;
                    }
                }

                var upRow = cell.Start.Row - step;
                if (upRow >= FirstProgramRow)
                {
                    var upCell = cell.Worksheet.Cells[upRow, cell.Start.Column];
                    if (!IsUnavailableCell(upCell))
                    {
                        MergeScheduledValue(upCell, value);
                        return;
                    }
                }
            }

            MergeScheduledValue(cell, value);
        }

        /// <summary>
        /// A cell with no fill pattern is free. Any theme-based background or pattern color counts
        /// as blocked. Otherwise, the cell is blocked only if its background or pattern RGB equals
        /// one of the two listed strings.
        /// </summary>
        private static bool IsUnavailableCell(ExcelRange cell)
        {
            var fill = cell.Style.Fill;
            if (fill.PatternType == OfficeOpenXml.Style.ExcelFillStyle.None)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(fill.BackgroundColor.Theme) || !string.IsNullOrEmpty(fill.PatternColor.Theme))
            {
                return true;
            }

            var background = fill.BackgroundColor.Rgb;
            var pattern = fill.PatternColor.Rgb;

            return string.Equals(background, "FF000000", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(background, "00000000", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(pattern, "FF000000", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(pattern, "00000000", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a cell or program value into HH:mm text. DateTime and OLE Automation doubles use
        /// their time of day, and a TimeSpan uses its total hours, so 1 day 1:30 gives "25:30".
        /// Other values use ToString.
        /// </summary>
        private static string FormatEmissionStart(object? value)
        {
            var rawText = value switch
            {
                DateTime dateTime => dateTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                TimeSpan timeSpan => $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}",
                double oaDate => DateTime.FromOADate(oaDate).ToString("HH:mm", CultureInfo.InvariantCulture),
                _ => value?.ToString()?.Trim() ?? string.Empty
            };

            // Text without a colon, such as "21.30", is returned unchanged.
            // TryParseTimestampToMinutes still accepts it later because it also treats '.' as a
            // separator.
            if (string.IsNullOrWhiteSpace(rawText) || !rawText.Contains(':'))
            {
                return rawText;
            }

            // Only the first two colon parts are used, so "21:30:00" gives "21:30". A part that is
            // not an integer makes int.Parse throw. Hours below 6 are shifted, so "01:30" becomes
            // "25:30".
            var parts = rawText.Split(':');
            var hours = int.Parse(parts[0], CultureInfo.InvariantCulture);
            var minutes = int.Parse(parts[1], CultureInfo.InvariantCulture);

            if (hours < 6)
            {
                hours += 24;
            }

            return $"{hours:00}:{minutes:00}";
        }

        /// <summary>
        /// Prefers the block time and falls back to the start time when the block time formats to
        /// blank.
        /// </summary>
        private static string ResolveBreakTime(OrderTvProgramInfo program)
        {
            var blockTime = FormatEmissionStart(program.BlockTime);
            if (!string.IsNullOrWhiteSpace(blockTime))
            {
                return blockTime;
            }

            return FormatEmissionStart(program.StartTime);
        }

        /// <summary>
        /// Returns the trimmed text, or null for null, empty or whitespace-only input, which
        /// callers treat as "nothing scheduled".
        /// </summary>
        private static string? NormalizeScheduledValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = value.Trim();
            return normalized.Length == 0 ? null : normalized;
        }

        /// <summary>
        /// Reads the cell's displayed text and treats newlines and '/' alike as separators. It then
        /// appends each new part not already present, using a case-sensitive comparison, and keeps
        /// existing order. For example, existing "A\nB" plus value "B/C" becomes "A/B/C". An empty
        /// cell simply takes the value.
        /// </summary>
        private static void MergeScheduledValue(ExcelRange cell, string value)
        {
            var existingText = NormalizeScheduledValue(cell.Text);
            if (existingText is null)
            {
                cell.Value = value;
                return;
            }

            var existingParts = existingText
                .Replace("\n", "/")
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToList();

            var newParts = value
                .Replace("\n", "/")
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0);

            foreach (var part in newParts)
            {
                if (!existingParts.Contains(part, StringComparer.Ordinal))
                {
                    existingParts.Add(part);
                }
            }

            cell.Value = string.Join("/", existingParts);
        }
    }
}
