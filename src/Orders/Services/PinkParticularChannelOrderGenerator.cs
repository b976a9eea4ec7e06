/*
 * Fills a monthly Excel order template from order data pulled out of an input media plan.
 * GenerateOrder reads the plan through the extraction service and writes the client, campaign and
 * up to five TVC rows. It lays out one date column per day of the chosen month, maps each
 * program's start time to a template row, and maps each day of the month to an index into that
 * program's schedule. Scheduled codes are either merged into the matching cell or spread down free
 * slot rows. PinkTemplateFormulaHelper then adds per-row, per-day and grand-total count formulas,
 * and the workbook is saved to the output path.
 */
using System.Globalization;
using System.IO;
using CampaignEditor.Orders.Models;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services;

public class PinkParticularChannelOrderGenerator
{
    /// <summary>
    /// Fixed template layout, 1-based like EPPlus cells: TVCs start at row 13, day columns start at
    /// column 5 (E) under header row 20, and program time labels sit in column 2 (B) from row 21
    /// down.
    /// </summary>
    private const int FirstTvcRow = 13;
    private const int FirstDateColumn = 5;
    private const int DateHeaderRow = 20;
    private const int TimeColumn = 2;
    private const int FirstProgramRow = 21;

    private readonly MediaHouseOrderExtractionService _extractionService;

    public PinkParticularChannelOrderGenerator(MediaHouseOrderExtractionService extractionService)
    {
        _extractionService = extractionService;
    }

    /// <summary>
    /// Only the year and month of selectedMonthStart matter. Throws if the template is missing or
    /// has no sheet, and the exact-format parse throws if the order start date is not dd.MM.yyyy.
    /// Programs whose start time matches no template row are skipped silently.
    /// </summary>
    public void GenerateOrder(string inputFilePath, string templateFilePath, string outputFilePath, DateTime selectedMonthStart, string channelKey, OrderMediaPlanSource source = OrderMediaPlanSource.Listing, bool spreadMultipleSpots = false)
    {
        if (!File.Exists(templateFilePath))
        {
            throw new FileNotFoundException("Template file was not found.", templateFilePath);
        }

        var orderInfo = _extractionService.ExtractOrderInfo(inputFilePath, channelKey, source);

        using var package = new ExcelPackage(new FileInfo(templateFilePath));
        var worksheet = package.Workbook.Worksheets.FirstOrDefault();
        if (worksheet is null)
        {
            throw new InvalidOperationException("The selected template does not contain any worksheets.");
        }

        worksheet.Cells[4, 2].Value = orderInfo.Client;
        worksheet.Cells[5, 2].Value = orderInfo.Campaign;

        // At most five TVCs fit, in rows 13 to 17; any further ones are dropped.
        for (var tvcIndex = 0; tvcIndex < orderInfo.Tvcs.Count && tvcIndex < 5; tvcIndex++)
        {
            var tvc = orderInfo.Tvcs[tvcIndex];
            worksheet.Cells[FirstTvcRow + tvcIndex, 1].Value = tvc.MediaName;
            worksheet.Cells[FirstTvcRow + tvcIndex, 2].Value = tvc.Duration;
            worksheet.Cells[FirstTvcRow + tvcIndex, 4].Value = tvc.Letter;
        }

        var monthStart = new DateTime(selectedMonthStart.Year, selectedMonthStart.Month, 1);
        var monthEnd = new DateTime(monthStart.Year, monthStart.Month, DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
        var orderStartDate = DateTime.ParseExact(orderInfo.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
        // Index 0 of each schedule is the order start date. Example: an order starting five days
        // before the first of the month gives dayOffset 5, so day 1 reads ScheduledLetters[5]. An
        // order starting on the 10th gives -9, so days 1 to 9 are skipped by the negative-index
        // check below.
        var dayOffset = (monthStart - orderStartDate).Days;
        var hasWrittenEntries = false;
        // Seeded with opposite ends of the month; the !hasWrittenEntries checks below overwrite
        // both on the first written entry. They end as the earliest and latest dates that received
        // a code across all programs.
        var firstWrittenDate = monthEnd;
        var lastWrittenDate = monthStart;

        for (var dayIndex = 0; dayIndex < (monthEnd - monthStart).Days + 1; dayIndex++)
        {
            var currentDate = monthStart.AddDays(dayIndex);
            worksheet.Cells[DateHeaderRow, FirstDateColumn + dayIndex].Value = BuildDateHeaderValue(currentDate);
        }

        // Bounds both the free-slot search and the formula ranges at the last row whose time
        // column has text.
        var lastProgramRow = PinkTemplateFormulaHelper.ResolveLastProgramRow(worksheet, FirstProgramRow, TimeColumn);

        foreach (var program in orderInfo.TvPrograms)
        {
            var correspondingRow = FindCorrespondingRowToTimestamp(FormatEmissionStart(program.StartTime), worksheet);
            if (!correspondingRow.HasValue)
            {
                continue;
            }

            for (var dayIndex = 0; dayIndex < (monthEnd - monthStart).Days + 1; dayIndex++)
            {
                var scheduledValueIndex = dayIndex + dayOffset;
                if (scheduledValueIndex < 0)
                {
                    continue;
                }
                
                // The schedule is shorter than the month from here on, so later days have nothing
                // to read.
                if (scheduledValueIndex >= program.ScheduledLetters.Count)
                {
                    break;
                }

                var scheduledValue = NormalizeScheduledValue(program.ScheduledLetters[scheduledValueIndex]);
                if (scheduledValue is null)
                {
                    continue;
                }

                var currentDate = monthStart.AddDays(dayIndex);
                if (!hasWrittenEntries || currentDate < firstWrittenDate)
                {
                    firstWrittenDate = currentDate;
                }

                if (!hasWrittenEntries || currentDate > lastWrittenDate)
                {
                    lastWrittenDate = currentDate;
                }

                hasWrittenEntries = true;

                // Spreading writes one code per row in the date column, starting at the program's
                // row. Merging puts all of the day's codes into the program's own cell and
                // combines them with anything an earlier program wrote there.
                if (spreadMultipleSpots)
                {
                    SpreadScheduledValue(worksheet, correspondingRow.Value, FirstDateColumn + dayIndex, scheduledValue, lastProgramRow);
                }
                else
                {
                    MergeScheduledValue(worksheet.Cells[correspondingRow.Value, FirstDateColumn + dayIndex], scheduledValue);
                }
            }
        }

        // The total column sits just right of the last day column: a 30-day month fills columns 5
        // to 34 (E to AH), and totals go in column 35 (AI).
        var totalColumn = PinkTemplateFormulaHelper.ResolveMonthTotalColumn(FirstDateColumn, monthStart);
        PinkTemplateFormulaHelper.ApplyCountFormulas(worksheet, FirstProgramRow, lastProgramRow, FirstDateColumn, totalColumn);

        // B8 and B9 get the first and last dates that received a code, or the month start for both
        // when nothing was written.
        worksheet.Cells[8, 2].Value = (hasWrittenEntries ? firstWrittenDate : monthStart).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        worksheet.Cells[9, 2].Value = (hasWrittenEntries ? lastWrittenDate : monthStart).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

        // GetDirectoryName is empty for a bare file name; the file then goes to the current
        // directory and no folder is created.
        var outputDirectory = Path.GetDirectoryName(outputFilePath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        package.SaveAs(new FileInfo(outputFilePath));
    }

    /// <summary>
    /// Returns the date and, on a second line, the invariant English day name cut to five letters
    /// plus a dot. Every English day name is longer than five letters, so a Wednesday always
    /// becomes 'Wedne.'.
    /// </summary>
    private static string BuildDateHeaderValue(DateTime date)
    {
        var dayOfWeek = date.ToString("dddd", CultureInfo.InvariantCulture);
        var shortenedDayOfWeek = dayOfWeek.Length > 5 ? dayOfWeek[..5] : dayOfWeek;
        return $"{date:dd.MM.yyyy}\n{shortenedDayOfWeek}.";
    }

    /// <summary>
    /// Times without a colon must match a label exactly. Times with a colon are tried as given,
    /// then in five-minute steps until the hour passes the first hour plus two, and the first
    /// matching row wins. For example, '21:30' is tried as 21:30, 21:35 and so on up to 23:55. Each
    /// step keeps the minutes' remainder by five, so '21:33' only ever tries 21:38, 21:43 and
    /// similar.
    /// </summary>
    private static int? FindCorrespondingRowToTimestamp(string timestamp, ExcelWorksheet worksheet)
    {
        var currentTimeValue = timestamp;
        if (string.IsNullOrWhiteSpace(timestamp))
        {
            return null;
        }

        if (!timestamp.Contains(':'))
        {
            return FindRowInColumnWithValueAndMinRow(timestamp, TimeColumn, FirstProgramRow, worksheet);
        }

        var firstQueryHour = GetHourComponent(timestamp);

        do
        {
            var matchingRow = FindRowInColumnWithValueAndMinRow(currentTimeValue, TimeColumn, FirstProgramRow, worksheet);
            if (matchingRow.HasValue)
            {
                return matchingRow.Value;
            }

            currentTimeValue = IncrementTimeByFiveMinutes(currentTimeValue);
        } while (GetHourComponent(currentTimeValue) <= firstQueryHour + 2);

        return null;
    }

    private static int? FindRowInColumnWithValueAndMinRow(string text, int column, int minRow, ExcelWorksheet worksheet)
    {
        // Without a Dimension only minRow itself is checked. Comparison is ordinal on the trimmed
        // displayed text, so '9:00' does not match '09:00'.
        var maxRow = worksheet.Dimension?.End.Row ?? minRow;
        for (var row = minRow; row <= maxRow; row++)
        {
            var cellValue = worksheet.Cells[row, column].Text?.Trim() ?? string.Empty;
            if (string.Equals(cellValue, text, StringComparison.Ordinal))
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Hours are counted from a fixed base day instead of read from DateTime.Hour, so they do not
    /// wrap at midnight: '23:58' becomes '24:03' and '25:55' becomes '26:00'. Throws
    /// FormatException when either part is not an integer.
    /// </summary>
    private static string IncrementTimeByFiveMinutes(string timeText)
    {
        var hour = GetHourComponent(timeText);
        var minute = int.Parse(timeText.Split(':')[1], CultureInfo.InvariantCulture);
        var combinedTime = new DateTime(2000, 1, 1).AddHours(hour).AddMinutes(minute);
        var incrementedTime = combinedTime.AddMinutes(5);
        var incrementedHour = (int)Math.Floor((incrementedTime - new DateTime(2000, 1, 1)).TotalHours);

        return $"{incrementedHour:00}:{incrementedTime.Minute:00}";
    }

    private static int GetHourComponent(string timeText)
    {
        return int.Parse(timeText.Split(':')[0], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns the program start into an 'HH:mm' label. Minutes ending in 9 are pushed up by one and
    /// carry into the hour, so '21:29' becomes '21:30' and '21:59' becomes '22:00'. Hours below 6
    /// get 24 added, so '01:15' becomes '25:15' and times after midnight are labeled as continuing
    /// the previous day. Values without a colon pass through unchanged, and a non-numeric hour or
    /// minute makes int.Parse throw.
    /// </summary>
    private static string FormatEmissionStart(object? emissionStart)
    {
        var rawValue = emissionStart switch
        {
            DateTime dateTime => dateTime.ToString("HH:mm", CultureInfo.InvariantCulture),
            TimeSpan timeSpan => $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}",
            double oaDate => DateTime.FromOADate(oaDate).ToString("HH:mm", CultureInfo.InvariantCulture),
            _ => emissionStart?.ToString()?.Trim() ?? string.Empty
        };

        if (string.IsNullOrWhiteSpace(rawValue) || !rawValue.Contains(':'))
        {
            return rawValue;
        }

        var parts = rawValue.Split(':');
        var hour = int.Parse(parts[0], CultureInfo.InvariantCulture);
        var minute = int.Parse(parts[1], CultureInfo.InvariantCulture);

        if (parts[1].EndsWith('9'))
        {
            minute += 1;
        }

        if (minute >= 60)
        {
            minute -= 60;
            hour += 1;
        }

        if (hour < 6)
        {
            hour += 24;
        }

        return $"{hour:00}:{minute:00}";
    }

    /// <summary>
    /// Maps null, empty and whitespace-only input to null, so callers test a single case.
    /// </summary>
    private static string? NormalizeScheduledValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var trimmedValue = value.Trim();
        return trimmedValue.Length == 0 ? null : trimmedValue;
    }

    /// <summary>
    /// Each character code goes to the first free slot at or below the previous one, starting at
    /// the program's row. Example: 'A/B' with rows 21 and 22 free puts A in 21 and B in 22; if 22
    /// is already filled, B moves to the next free slot. Running out of slots before lastProgramRow
    /// throws, and codes already written for this day stay in the sheet.
    /// </summary>
    private static void SpreadScheduledValue(ExcelWorksheet worksheet, int firstRow, int dateColumn, string scheduledValue, int lastProgramRow)
    {
        var spotCodes = SplitSpotCodes(scheduledValue);
        var nextRow = firstRow;

        foreach (var spotCode in spotCodes)
        {
            var availableRow = FindNextAvailableSlot(worksheet, nextRow, dateColumn, lastProgramRow);
            if (!availableRow.HasValue)
            {
                throw new InvalidOperationException($"There are not enough available PINK Cable slots for '{scheduledValue}'.");
            }

            worksheet.Cells[availableRow.Value, dateColumn].Value = spotCode;
            nextRow = availableRow.Value + 1;
        }
    }

    /// <summary>
    /// Returns null when no free slot exists from startRow through lastProgramRow.
    /// </summary>
    private static int? FindNextAvailableSlot(ExcelWorksheet worksheet, int startRow, int dateColumn, int lastProgramRow)
    {
        for (var row = startRow; row <= lastProgramRow; row++)
        {
            // A row counts as a slot only if its time cell parses as a TimeSpan or an "HH:mm" label
            // with an hour of 24 or more, and its date cell is still empty.
            var timeText = worksheet.Cells[row, TimeColumn].Text?.Trim() ?? string.Empty;
            var hasProgramTime = TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out _) || IsHourMinuteLabel(timeText);
            var existingCellValue = worksheet.Cells[row, dateColumn].Text;
            if (hasProgramTime && string.IsNullOrWhiteSpace(existingCellValue))
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts exactly two digit-only parts with minutes under 60 and any hour. Labels such as
    /// '25:30', which TimeSpan parsing rejects as out of range, therefore still count as program
    /// times. NumberStyles.None rejects signs and surrounding spaces.
    /// </summary>
    private static bool IsHourMinuteLabel(string text)
    {
        var parts = text.Split(':');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out _)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minute)
            && minute < 60;
    }

    /// <summary>
    /// Every remaining character becomes its own code: 'A/B, C' yields A, B and C, and a
    /// multi-letter value such as 'AB' also yields A and B.
    /// </summary>
    private static List<string> SplitSpotCodes(string value)
    {
        return value
            .Where(character => !char.IsWhiteSpace(character) && character != '/' && character != ',' && character != ';')
            .Select(character => character.ToString())
            .ToList();
    }

    /// <summary>
    /// Existing and incoming values are split on '/' and line breaks, then trimmed. Incoming parts
    /// not already present (compared case-sensitively) are appended, and the result is joined with
    /// '/'. Example: 'A/B' plus 'B/C' becomes 'A/B/C'. An empty cell simply takes the incoming
    /// value as given.
    /// </summary>
    private static void MergeScheduledValue(ExcelRange cell, string value)
    {
        var existingValue = NormalizeScheduledValue(cell.Text);
        if (existingValue is null)
        {
            cell.Value = value;
            return;
        }

        var existingParts = existingValue.Replace("\n", "/").Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim()).Where(part => part.Length > 0).ToList();

        var incomingParts = value.Replace("\n", "/").Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim()).Where(part => part.Length > 0);

        foreach (var part in incomingParts)
        {
            if (!existingParts.Contains(part, StringComparer.Ordinal))
            {
                existingParts.Add(part);
            }
        }

        cell.Value = string.Join("/", existingParts);
    }
}

/// <summary>
/// Stateless static helpers for row and column arithmetic and for the count formulas on the
/// template.
/// </summary>
internal static class PinkTemplateFormulaHelper
{
    public static int ResolveMonthTotalColumn(int firstDateColumn, DateTime monthStart)
    {
        return firstDateColumn + DateTime.DaysInMonth(monthStart.Year, monthStart.Month);
    }

    /// <summary>
    /// Walks up from the sheet's last used row to the last row whose time column has text. Returns
    /// firstProgramRow - 1 when there is none, which ApplyCountFormulas treats as having no rows.
    /// </summary>
    public static int ResolveLastProgramRow(ExcelWorksheet worksheet, int firstProgramRow, int timeColumn)
    {
        var lastProgramRow = worksheet.Dimension?.End.Row ?? firstProgramRow;

        for (var row = lastProgramRow; row >= firstProgramRow; row--)
        {
            if (!string.IsNullOrWhiteSpace(worksheet.Cells[row, timeColumn].Text))
            {
                return row;
            }
        }

        return firstProgramRow - 1;
    }

    /// <summary>
    /// Writes a count formula in the total column of every program row and one in the row just
    /// below the last program row for each day column. Where those two meet, it writes a SUM of the
    /// row totals. Any content already in that total row is overwritten.
    /// </summary>
    public static void ApplyCountFormulas(ExcelWorksheet worksheet, int firstProgramRow, int lastProgramRow, int firstDateColumn, int totalColumn)
    {
        if (lastProgramRow < firstProgramRow || totalColumn <= firstDateColumn)
        {
            return;
        }

        var lastDateColumn = totalColumn - 1;
        var totalRow = lastProgramRow + 1;

        for (var row = firstProgramRow; row <= lastProgramRow; row++)
        {
            worksheet.Cells[row, totalColumn].Formula =
                BuildSpotCountFormula($"{GetExcelColumnName(firstDateColumn)}{row}:{GetExcelColumnName(lastDateColumn)}{row}");
        }

        for (var column = firstDateColumn; column <= lastDateColumn; column++)
        {
            var columnName = GetExcelColumnName(column);
            worksheet.Cells[totalRow, column].Formula =
                BuildSpotCountFormula($"{columnName}{firstProgramRow}:{columnName}{lastProgramRow}");
        }

        var totalColumnName = GetExcelColumnName(totalColumn);
        worksheet.Cells[totalRow, totalColumn].Formula = $"SUM({totalColumnName}{firstProgramRow}:{totalColumnName}{lastProgramRow})";
    }

    /// <summary>
    /// Counts characters after removing '/', so a cell 'A/B' counts 2; the count equals the number
    /// of codes only when each code is a single character.
    /// </summary>
    private static string BuildSpotCountFormula(string rangeAddress)
    {
        return $"SUMPRODUCT(LEN(SUBSTITUTE({rangeAddress},\"/\",\"\")))";
    }

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26. Example: 35 gives 34 % 26
    /// = 8, which is 'I'. Then (35 - 8) / 26 = 1 gives 'A', so the result is 'AI'; likewise 27
    /// gives 'AA'.
    /// </summary>
    private static string GetExcelColumnName(int columnNumber)
    {
        var columnName = string.Empty;

        while (columnNumber > 0)
        {
            var modulo = (columnNumber - 1) % 26;
            columnName = Convert.ToChar('A' + modulo) + columnName;
            columnNumber = (columnNumber - modulo) / 26;
        }

        return columnName;
    }
}
