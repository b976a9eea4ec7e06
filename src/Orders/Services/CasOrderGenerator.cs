/*
 * Fills a CAS order workbook from a media plan for one calendar month and saves it to the output
 * path. GenerateOrder gets the client, campaign, commercials and channel-grouped programs from
 * MediaHouseOrderExtractionService and writes the header data to the INTRO sheet. It then maps
 * each channel to a sheet, finds the row whose time matches each program, and writes that
 * program's daily codes into the month's day columns. A taken cell is avoided by searching nearby
 * rows for one with no text and without a specific fill color. Finally it records the first and
 * last scheduled dates and hides sheets not matched to any channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CampaignEditor.Orders.Models;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services
{
    public class CasOrderGenerator
    {
        private readonly MediaHouseOrderExtractionService _extractionService;

        public CasOrderGenerator(MediaHouseOrderExtractionService extractionService)
        {
            _extractionService = extractionService;
        }

        /// <summary>
        /// Only the year and month of selectedMonthStart are used. Besides the template checks,
        /// SpreadScheduledValue can throw InvalidOperationException when spots cannot all be
        /// placed.
        /// </summary>
        public void GenerateOrder(
            string inputFilePath,
            string templateFilePath,
            string outputFilePath,
            DateTime selectedMonthStart,
            OrderMediaPlanSource source = OrderMediaPlanSource.Listing,
            bool spreadMultipleSpots = false)
        {
            if (!File.Exists(templateFilePath))
                throw new FileNotFoundException("Template file was not found.", templateFilePath);

            // StartDate must come back as dd.MM.yyyy text, or ParseExact below throws
            // FormatException.
            OrderExtractionInfo extraction = _extractionService.ExtractOrderInfo(
                inputFilePath,
                "CAS",
                source);

            using (ExcelPackage package = new ExcelPackage(new FileInfo(templateFilePath)))
            {
                ExcelWorksheet introWorksheet = package.Workbook.Worksheets["INTRO"];
                if (introWorksheet == null)
                    throw new InvalidOperationException("The selected template does not contain the 'INTRO' worksheet.");

                introWorksheet.Cells[2, 3].Value = extraction.Client;
                introWorksheet.Cells[3, 3].Value = extraction.Campaign;

                // Writes one commercial per row from row 26 down, with the name in column B and
                // the duration in column C; the loop places no limit on the number of rows.
                for (int i = 0; i < extraction.Tvcs.Count; i++)
                {
                    introWorksheet.Cells[26 + i, 2].Value = extraction.Tvcs[i].MediaName;
                    introWorksheet.Cells[26 + i, 3].Value = extraction.Tvcs[i].Duration;
                }

                DateTime campaignStart = DateTime.ParseExact(
                    extraction.StartDate,
                    "dd.MM.yyyy",
                    CultureInfo.InvariantCulture);
                DateTime monthStart = new DateTime(
                    selectedMonthStart.Year,
                    selectedMonthStart.Month,
                    1);
                DateTime monthEnd = new DateTime(
                    monthStart.Year,
                    monthStart.Month,
                    DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
                // Maps a day of the month to an index into ScheduledLetters, which counts from the
                // campaign start. If the campaign starts 17 days before the month, dateOffset is
                // 17 and day 1 reads index 17. If it starts 14 days into the month, dateOffset is
                // -14 and the first 14 days are skipped.
                int dateOffset = (monthStart - campaignStart).Days;
                // This is one less than the month length (29 for a 30-day month). The loop below
                // runs to it inclusively, so every day is covered.
                int scheduledDays = (monthEnd - monthStart).Days;
                // monthStart.Day is always 1, so this is column 5, and day n lands in column 4 +
                // n, e.g. the 31st in column 35.
                int firstMonthColumn = monthStart.Day - 1 + 5;
                bool hasScheduledDate = false;
                // The bounds start inverted so that the first scheduled date sets both of them.
                // hasScheduledDate decides whether these bounds or the whole month are reported.
                DateTime minScheduledDate = monthEnd;
                DateTime maxScheduledDate = monthStart;
                HashSet<string> templateSheetNames = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

                introWorksheet.Cells[100, 2].Value = monthStart;

                // A group whose mapped name has no worksheet is skipped, so its programs appear
                // nowhere in the output.
                foreach (KeyValuePair<string, List<OrderTvProgramInfo>> groupedProgram in
                         extraction.GroupedTvPrograms)
                {
                    string channelName = MapMasterToCasSheet(groupedProgram.Key.Trim());
                    ExcelWorksheet worksheet = package.Workbook.Worksheets[channelName];
                    if (worksheet == null)
                        continue;

                    // Only sheets recorded here stay visible, even if none of their programs end
                    // up scheduled.
                    templateSheetNames.Add(channelName);

                    // Column B must be text before FindCorrespondingRow compares it as strings, so
                    // it is converted once per sheet, before any lookup.
                    int maxRow = FindLastProgramRow(worksheet);
                    NormalizeTimeColumn(worksheet, maxRow);

                    foreach (OrderTvProgramInfo program in groupedProgram.Value)
                    {
                        string normalizedTimestamp = FormatEmissionStart(program.StartTime);
                        // A time without ':' has no hour to search or fall back by, so the
                        // program is skipped.
                        if (!normalizedTimestamp.Contains(':'))
                            continue;

                        int? currentRow = FindCorrespondingRow(normalizedTimestamp, worksheet, maxRow);
                        // With no match within the next two hours, an hour of 7 or less goes to
                        // the first program row and any later hour to the last one. For example,
                        // 06:40 goes to row 33 and 14:10 goes to maxRow.
                        if (!currentRow.HasValue)
                            currentRow = GetHourComponent(normalizedTimestamp) <= 7 ? 33 : maxRow;

                        for (int dayOffset = 0; dayOffset <= scheduledDays; dayOffset++)
                        {
                            // A negative index is a day before the campaign start. Reaching the
                            // end of ScheduledLetters ends this program's loop, since later days
                            // have no data.
                            int sourceIndex = dayOffset + dateOffset;
                            if (sourceIndex < 0)
                                continue;

                            if (sourceIndex >= program.ScheduledLetters.Count)
                                break;

                            string scheduledValue = NormalizeScheduledValue(
                                program.ScheduledLetters[sourceIndex]);
                            if (scheduledValue == null)
                                continue;

                            DateTime scheduledDate = monthStart.AddDays(dayOffset);
                            if (!hasScheduledDate || scheduledDate < minScheduledDate)
                                minScheduledDate = scheduledDate;

                            if (!hasScheduledDate || scheduledDate > maxScheduledDate)
                                maxScheduledDate = scheduledDate;

                            hasScheduledDate = true;

                            int column = firstMonthColumn + dayOffset;
                            // With spreading on, each character of the value becomes its own spot
                            // in the nearest free row. Otherwise the whole value goes into one
                            // cell, which moves to a nearby row if the target is taken.
                            if (spreadMultipleSpots)
                            {
                                SpreadScheduledValue(
                                    worksheet,
                                    currentRow.Value,
                                    column,
                                    scheduledValue,
                                    maxRow);
                            }
                            else
                            {
                                MoveIfBlocked(
                                    worksheet.Cells[currentRow.Value, column],
                                    scheduledValue,
                                    maxRow);
                            }
                        }
                    }
                }

                introWorksheet.Cells[4, 3].Style.HorizontalAlignment =
                    OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
                introWorksheet.Cells[5, 3].Style.HorizontalAlignment =
                    OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
                // Dates are written as dd.MM.yyyy text rather than DateTime values. When nothing
                // was scheduled, the whole selected month is reported.
                introWorksheet.Cells[4, 3].Value = (hasScheduledDate
                    ? minScheduledDate
                    : monthStart).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                introWorksheet.Cells[5, 3].Value = (hasScheduledDate
                    ? maxScheduledDate
                    : monthEnd).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                // This is the day difference between the first and last dates and does not count
                // both ends, so the 3rd to the 20th gives 17.
                introWorksheet.Cells[6, 3].Value = hasScheduledDate
                    ? (maxScheduledDate - minScheduledDate).Days
                    : (monthEnd - monthStart).Days;

                foreach (ExcelWorksheet worksheet in package.Workbook.Worksheets)
                {
                    if (!string.Equals(worksheet.Name, "INTRO", StringComparison.OrdinalIgnoreCase) &&
                        !templateSheetNames.Contains(worksheet.Name))
                    {
                        worksheet.Hidden = eWorkSheetHidden.Hidden;
                    }
                }

                // For a bare file name this is empty, so no folder is created and the file is
                // saved relative to the current directory.
                string outputDirectory = Path.GetDirectoryName(outputFilePath);
                if (!string.IsNullOrWhiteSpace(outputDirectory))
                    Directory.CreateDirectory(outputDirectory);

                package.SaveAs(new FileInfo(outputFilePath));
            }
        }

        /// <summary>
        /// The program block starts at row 33 and extends while column A of the next row has text.
        /// Text in rows 34 to 60 and none in row 61 gives 60. Row 33 is always counted.
        /// </summary>
        private static int FindLastProgramRow(ExcelWorksheet worksheet)
        {
            int row = 33;
            while (!string.IsNullOrWhiteSpace(worksheet.Cells[row + 1, 1].Text))
                row++;
            return row;
        }

        /// <summary>
        /// DateTime cells become HH:mm text. TimeSpan cells use total hours, so 25:15 stays 25:15
        /// instead of wrapping to 01:15. Any other value is left unchanged.
        /// </summary>
        private static void NormalizeTimeColumn(ExcelWorksheet worksheet, int maxRow)
        {
            for (int row = 33; row <= maxRow; row++)
            {
                object value = worksheet.Cells[row, 2].Value;
                if (value is DateTime dateTime)
                {
                    worksheet.Cells[row, 2].Value = dateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                else if (value is TimeSpan timeSpan)
                {
                    worksheet.Cells[row, 2].Value = $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}";
                }
            }
        }

        /// <summary>
        /// Looks for an exact text match in column B, moving the time forward until its hour passes
        /// startHour + 2. Starting from 20:05, it tries 20:05, 20:10 and so on up to 22:55, then
        /// returns null.
        /// </summary>
        private static int? FindCorrespondingRow(string timestamp, ExcelWorksheet worksheet, int maxRow)
        {
            string currentTimestamp = timestamp;
            int startHour = GetHourComponent(timestamp);

            do
            {
                for (int row = 33; row <= maxRow; row++)
                {
                    string existingTimestamp = worksheet.Cells[row, 2].Text?.Trim();
                    // The comparison is ordinal, so 9:05 does not match 09:05. Both sides rely on
                    // the zero-padded forms that NormalizeTimeColumn and FormatEmissionStart
                    // produce.
                    if (string.Equals(existingTimestamp, currentTimestamp, StringComparison.Ordinal))
                        return row;
                }

                currentTimestamp = IncrementTimeByFiveMinutes(currentTimestamp);
            }
            while (GetHourComponent(currentTimestamp) <= startHour + 2);

            return null;
        }

        private static string IncrementTimeByFiveMinutes(string timeText)
        {
            string[] parts = timeText.Split(':');
            int hour = GetHourComponent(timeText);
            int minute = int.Parse(parts[1], CultureInfo.InvariantCulture);

            DateTime original = new DateTime(2000, 1, 1).AddHours(hour).AddMinutes(minute);
            // Minutes ending in 9 are rounded up by one instead, so 20:29 becomes 20:30,
            // landing back on the 5-minute grid.
            int step = 5;
            if (original.Minute % 10 == 9)
                step = 1;

            DateTime result = original.AddMinutes(step);
            // The hour is taken from the elapsed total rather than the clock, so 25:55 becomes
            // 26:00 instead of 02:00, keeping the past-midnight numbering.
            int normalizedHour = (int)Math.Floor((result - new DateTime(2000, 1, 1)).TotalHours);
            return $"{normalizedHour:00}:{result.Minute:00}";
        }

        private static void SpreadScheduledValue(
            ExcelWorksheet worksheet,
            int firstRow,
            int dateColumn,
            string scheduledValue,
            int maxRow)
        {
            // For example, 'A/B C' gives the spots A, B and C. Each search restarts at firstRow,
            // and a spot already written has text, so it counts as blocked for the next one.
            foreach (string spotCode in SplitSpotCodes(scheduledValue))
            {
                int? targetRow = FindNextAvailableSlot(
                    worksheet,
                    firstRow,
                    dateColumn,
                    maxRow);
                if (!targetRow.HasValue)
                {
                    throw new InvalidOperationException(
                        $"There are not enough available CAS slots for " +
                        $"'{scheduledValue}' in worksheet '{worksheet.Name}', " +
                        $"column {dateColumn}. " +
                        "All program rows above and below were checked.");
                }

                worksheet.Cells[targetRow.Value, dateColumn].Value = spotCode;
            }
        }

        /// <summary>
        /// A row is usable only if column B holds a time H:MM with no sign or spaces, minutes from
        /// 0 to 59, and the date cell is not blocked. Rows are tried at growing distance, below
        /// before above, so from row 40 the order is 40, 41, 39, 42, 38. Returns null if no row
        /// from 33 to maxRow qualifies.
        /// </summary>
        private static int? FindNextAvailableSlot(
            ExcelWorksheet worksheet,
            int startRow,
            int dateColumn,
            int maxRow)
        {
            bool IsAvailable(int row)
            {
                string timeText = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty;
                string[] parts = timeText.Split(':');
                bool hasProgramTime = parts.Length == 2 &&
                    int.TryParse(
                        parts[0],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out int hour) &&
                    hour >= 0 &&
                    int.TryParse(
                        parts[1],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out int minute) &&
                    minute >= 0 &&
                    minute < 60;

                return hasProgramTime && !IsBlockedCell(worksheet.Cells[row, dateColumn]);
            }

            if (startRow < 33 || startRow > maxRow)
            {
                throw new InvalidOperationException(
                    $"Invalid CAS program row {startRow} " +
                    $"in worksheet '{worksheet.Name}'.");
            }

            if (IsAvailable(startRow))
                return startRow;

            int maxDistance = Math.Max(startRow - 33, maxRow - startRow);
            for (int distance = 1; distance <= maxDistance; distance++)
            {
                int lowerRow = startRow + distance;
                if (lowerRow <= maxRow && IsAvailable(lowerRow))
                    return lowerRow;

                int upperRow = startRow - distance;
                if (upperRow >= 33 && IsAvailable(upperRow))
                    return upperRow;
            }

            return null;
        }

        private static List<string> SplitSpotCodes(string value)
        {
            return value
                .Where(character =>
                    !char.IsWhiteSpace(character) &&
                    character != '/' &&
                    character != ',' &&
                    character != ';')
                .Select(character => character.ToString())
                .ToList();
        }

        /// <summary>
        /// Writes to the nearest cell in the same column that is not blocked, checking below before
        /// above at each distance and staying within rows 33 to maxRow. Unlike
        /// FindNextAvailableSlot, it ignores column B. If every row is blocked, the value is still
        /// written into the original cell.
        /// </summary>
        private static void MoveIfBlocked(ExcelRange cell, string value, int maxRow)
        {
            if (!IsBlockedCell(cell))
            {
                cell.Value = value;
                return;
            }

            int distance = 1;
            do
            {
                if (cell.Start.Row + distance <= maxRow)
                {
                    ExcelRange lowerCell = cell.Worksheet.Cells[cell.Start.Row + distance, cell.Start.Column];
                    if (!IsBlockedCell(lowerCell))
                    {
                        lowerCell.Value = value;
                        return;
                    }
                }

                if (cell.Start.Row - distance >= 33)
                {
                    ExcelRange upperCell = cell.Worksheet.Cells[cell.Start.Row - distance, cell.Start.Column];
                    if (!IsBlockedCell(upperCell))
                    {
                        upperCell.Value = value;
                        return;
                    }
                }

                distance++;
            }
            while (cell.Start.Row - distance >= 33 || cell.Start.Row + distance <= maxRow);

            cell.Value = value;
        }

        /// <summary>
        /// A cell counts as taken if it shows any text, or if its background fill equals FFFFC000
        /// ignoring case. The pattern color is checked instead when the background color is null.
        /// </summary>
        private static bool IsBlockedCell(ExcelRange cell)
        {
            if (!string.IsNullOrWhiteSpace(cell.Text))
                return true;

            return string.Equals(
                cell.Style.Fill.BackgroundColor.Rgb ?? cell.Style.Fill.PatternColor.Rgb,
                "FFFFC000",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the emission time as "HH:mm" with hours before 06 shifted by 24, so 01:15 becomes
        /// 25:15 and night slots sort after the evening ones. Text without ':' is returned
        /// unchanged, and the program is then skipped.
        /// </summary>
        private static string FormatEmissionStart(object value)
        {
            // A double is read as an OLE Automation date, and only its time of day is kept.
            string text = value switch
            {
                DateTime dateTime => dateTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                TimeSpan timeSpan => $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}",
                double oaDate => DateTime.FromOADate(oaDate).ToString("HH:mm", CultureInfo.InvariantCulture),
                _ => value?.ToString()?.Trim() ?? string.Empty
            };

            if (string.IsNullOrWhiteSpace(text) || !text.Contains(':'))
                return text;

            string[] parts = text.Split(':');
            // Throws FormatException if the part before ':' is not an integer. The minutes text is
            // kept as it is.
            int hours = int.Parse(parts[0], CultureInfo.InvariantCulture);
            string minutes = parts[1];

            if (hours < 6)
                hours += 24;

            return $"{hours:00}:{minutes}";
        }

        private static string NormalizeScheduledValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        private static int GetHourComponent(string timeText)
        {
            return int.Parse(timeText.Split(':')[0], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Matching is exact and case-sensitive on the trimmed name, and an unmatched name is used
        /// unchanged as the sheet name.
        /// </summary>
        private static string MapMasterToCasSheet(string name)
        {
            switch (name)
            {
                case "NICK JUNIOR":
                    return "NickJr";
                case "Nickelodeon Jr":
                    return "NickJr";
                case "Nova S paket":
                    return "Nova S";
                case "SK paket":
                    return "Sport Klub SRB i Nova Sport";
                case "Grand paket":
                    return "Grand Paket";
                case "DISCOVERY":
                    return "Discovery";
                case "DISCOVERY ID":
                    return "Discovery ID";
                case "CINESTAR":
                    return "CineStar";
                case "CINESTAR ACTION":
                    return "CineStar Action";
                case "NICKELODEON":
                    return "Nickelodeon";
                case "DIVA - UNIVERSAL":
                    return "DIVA - Universal";
                case "CINEMANIA":
                    return "Cinemania";
                case "NOVA MAX":
                    return "Nova Max";
                case "NOVA SERIES":
                    return "Nova Series";
                case "NOVA S":
                    return "Nova S";
                case "PIKABOO":
                    return "Pikaboo";
                case "VIASAT KINO":
                    return "Viasat Kino";
                case "VIASAT HISTORY":
                    return "Viasat History";
                case "VIASAT EXPLORER":
                    return "Viasat Explorer";
                default:
                    return name;
            }
        }
    }
}
