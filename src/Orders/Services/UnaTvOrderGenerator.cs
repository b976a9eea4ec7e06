/*
 * Fills a UNA TV monthly order workbook from an extracted media plan. GenerateOrder extracts the
 * order data and opens the template. It then picks the worksheet for the selected month, hides the
 * other sheets, and locates the row of day numbers and the time-range rows beneath it. After
 * writing the client, the period and up to four TVC lines, it maps each program to a time-range
 * row and merges its per-day letters into the day columns, then saves to the output path. Times
 * are compared in minutes, with hours before 06:00 counted as the next day, so 01:30 becomes 1530.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CampaignEditor.Orders.Models;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services;

public class UnaTvOrderGenerator
{
    /// <summary>
    /// Fixed 1-based cell positions in the template; day columns start at FirstDateColumn, and the
    /// time range sits in TimeRangeColumn of each program row.
    /// </summary>
    private const int HeaderClientRow = 1;
    private const int HeaderClientColumn = 4;
    private const int HeaderPeriodRow = 2;
    private const int HeaderPeriodColumn = 4;
    private const int FirstTvcRow = 5;
    private const int TvcNameColumn = 3;
    private const int TvcDurationColumn = 4;
    private const int TimeRangeColumn = 3;
    private const int FirstDateColumn = 5;

    private readonly MediaHouseOrderExtractionService _extractionService;

    public UnaTvOrderGenerator(MediaHouseOrderExtractionService extractionService)
    {
        _extractionService = extractionService;
    }

    public void GenerateOrder(string inputFilePath, string templateFilePath, string outputFilePath, DateTime selectedMonthStart, OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
    {
        if (!File.Exists(templateFilePath))
        {
            throw new FileNotFoundException("Template file was not found.", templateFilePath);
        }

        // Extraction runs before the template is opened, so an unreadable media plan fails without
        // touching the template.
        OrderExtractionInfo orderData = _extractionService.ExtractOrderInfo(inputFilePath, "UNA_TV", source);

        using ExcelPackage package = new(new FileInfo(templateFilePath));
        ExcelWorksheet? worksheet = FindTargetWorksheet(package, selectedMonthStart);
        if (worksheet == null)
        {
            throw new InvalidOperationException("The selected UNA TV template does not contain a worksheet for the selected month.");
        }

        HideOtherWorksheets(package, worksheet);

        DateTime templateMonthStart = new(selectedMonthStart.Year, selectedMonthStart.Month, 1);
        var layout = DetectLayout(worksheet);
        int dayCount = layout.DayCount;
        int expectedDayCount = DateTime.DaysInMonth(templateMonthStart.Year, templateMonthStart.Month);
        // The header's day count must match the month, e.g. February 2024 needs 29, and a template
        // with 31 day headers is rejected.
        if (dayCount != expectedDayCount)
        {
            throw new InvalidOperationException(
                $"The selected UNA TV template contains {dayCount} days, " +
                $"but {templateMonthStart:MM.yyyy} requires {expectedDayCount}.");
        }

        DateTime templateMonthEnd = templateMonthStart.AddDays(dayCount - 1);
        DateTime campaignStartDate = DateTime.ParseExact(orderData.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
        // Days from campaign start to month start. For a campaign starting 15.03.2024 and April
        // 2024, the offset is 17, so 1 April reads ScheduledLetters[17]. A later campaign start
        // makes the offset negative and the early days are skipped.
        int dayOffset = (templateMonthStart - campaignStartDate).Days;

        worksheet.Cells[HeaderClientRow, HeaderClientColumn].Value = orderData.Client;
        worksheet.Cells[HeaderPeriodRow, HeaderPeriodColumn].Value = $"{templateMonthStart:dd.MM.yyyy} - {templateMonthEnd:dd.MM.yyyy}";

        // At most four TVCs are written, in rows 5 to 8. A blank letter is replaced by A, B, C or
        // D from its position.
        for (int index = 0; index < Math.Min(4, orderData.Tvcs.Count); index++)
        {
            OrderTvcInfo tvc = orderData.Tvcs[index];
            string letter = string.IsNullOrWhiteSpace(tvc.Letter)
                ? ((char)('A' + index)).ToString(CultureInfo.InvariantCulture)
                : tvc.Letter.Trim();
            worksheet.Cells[FirstTvcRow + index, TvcNameColumn].Value = letter + "- " + tvc.MediaName;
            worksheet.Cells[FirstTvcRow + index, TvcDurationColumn].Value = tvc.Duration;
        }

        foreach (OrderTvProgramInfo program in orderData.TvPrograms)
        {
            int emissionStartMinutes = ResolveEmissionStart(program);
            // Programs with no matching row are left out of the sheet without an error.
            int? rowNumber = FindMatchingRow(worksheet, emissionStartMinutes, layout.FirstProgramRow, layout.LastProgramRow);
            if (!rowNumber.HasValue)
            {
                continue;
            }

            for (int day = 0; day < dayCount; day++)
            {
                int orderDayIndex = day + dayOffset;
                if (orderDayIndex < 0)
                {
                    continue;
                }

                // Indices only grow with the day, so the first one past the schedule ends this
                // program.
                if (orderDayIndex >= program.ScheduledLetters.Count)
                {
                    break;
                }

                string? scheduledValue = NormalizeScheduledValue(program.ScheduledLetters[orderDayIndex]);
                if (scheduledValue == null)
                {
                    continue;
                }

                // Merged rather than overwritten, because several programs can land in the same
                // row and day.
                MergeScheduledValue(worksheet.Cells[rowNumber.Value, FirstDateColumn + day], scheduledValue);
            }
        }

        // A bare file name yields no directory, and the directory creation is skipped.
        string? directory = Path.GetDirectoryName(outputFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        package.SaveAs(new FileInfo(outputFilePath));
    }

    private static ExcelWorksheet? FindTargetWorksheet(ExcelPackage package, DateTime selectedMonthStart)
    {
        // May gives the token ".05.". The first sheet whose name contains it is taken, else the
        // first visible sheet, else the first sheet; an empty workbook yields null.
        string monthToken = $".{selectedMonthStart.Month:00}.";
        return package.Workbook.Worksheets.FirstOrDefault(sheet => sheet.Name.Contains(monthToken, StringComparison.Ordinal))
            ?? package.Workbook.Worksheets.FirstOrDefault(sheet => sheet.Hidden == eWorkSheetHidden.Visible)
            ?? package.Workbook.Worksheets.FirstOrDefault();
    }

    private static void HideOtherWorksheets(ExcelPackage package, ExcelWorksheet visibleWorksheet)
    {
        foreach (ExcelWorksheet worksheet in package.Workbook.Worksheets)
        {
            // Every sheet but the target is hidden, so the saved order shows only the selected
            // month.
            worksheet.Hidden = ReferenceEquals(worksheet, visibleWorksheet)
                ? eWorkSheetHidden.Visible
                : eWorkSheetHidden.Hidden;
        }
    }

    private static (int DayCount, int FirstProgramRow, int LastProgramRow) DetectLayout(ExcelWorksheet worksheet)
    {
        // An empty sheet has no Dimension; zero rows means the scan never runs and the exception
        // at the end is thrown.
        int rowCount = worksheet.Dimension?.End.Row ?? 0;
        int colCount = worksheet.Dimension?.End.Column ?? 0;

        for (int row = 1; row <= rowCount; row++)
        {
            int consecutiveDayNumbers = 0;
            // The counter rises by one per cell reading 1, 2, 3 and so on, capped at 31; a break
            // leaves the number matched, e.g. cells 1 to 30 followed by a blank give 30.
            for (int col = FirstDateColumn; col <= colCount && consecutiveDayNumbers < 31; col++, consecutiveDayNumbers++)
            {
                if (!int.TryParse(worksheet.Cells[row, col].Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int dayNumber)
                    || dayNumber != consecutiveDayNumbers + 1)
                {
                    break;
                }
            }

            // At least 28 consecutive day numbers are needed to treat the row as the day header.
            if (consecutiveDayNumbers >= 28)
            {
                int firstProgramRow = row + 1;
                int lastProgramRow = row;
                // Program rows are the consecutive rows under the header whose time cell parses as
                // a range; the first that does not ends the block.
                for (int programRow = firstProgramRow; programRow <= rowCount; programRow++)
                {
                    if (!TryParseTimeRange(worksheet.Cells[programRow, TimeRangeColumn].Text, out _, out _))
                    {
                        break;
                    }

                    lastProgramRow = programRow;
                }

                // A header row with no program rows under it is passed over and the scan
                // continues.
                if (lastProgramRow >= firstProgramRow)
                {
                    return (consecutiveDayNumbers, firstProgramRow, lastProgramRow);
                }
            }
        }

        throw new InvalidOperationException("Cannot find the day headers and program rows in UNA TV worksheet '" + worksheet.Name + "'.");
    }

    private static int? FindMatchingRow(ExcelWorksheet worksheet, int emissionMinutes, int firstProgramRow, int lastProgramRow)
    {
        // If no range contains the time, the row whose start is nearest wins; on a tie the strict
        // comparison keeps the earlier row.
        int? closestRow = null;
        int closestDistance = int.MaxValue;

        for (int row = firstProgramRow; row <= lastProgramRow; row++)
        {
            if (!TryParseTimeRange(worksheet.Cells[row, TimeRangeColumn].Text, out int startMinutes, out int endMinutes))
            {
                continue;
            }

            if (IsWithinRange(emissionMinutes, startMinutes, endMinutes))
            {
                return row;
            }

            int distance = Math.Abs(emissionMinutes - startMinutes);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestRow = row;
            }
        }

        // Null only when no row between first and last parses as a range.
        return closestRow;
    }

    private static bool TryParseTimeRange(string timeRangeText, out int startMinutes, out int endMinutes)
    {
        startMinutes = 0;
        endMinutes = 0;

        if (string.IsNullOrWhiteSpace(timeRangeText))
        {
            return false;
        }

        // En dashes become hyphens and spaces are removed, so "06:00 – 09:00" splits into "06:00"
        // and "09:00".
        string[] parts = timeRangeText
            .Replace('–', '-')
            .Replace(" ", string.Empty)
            .Split('-', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 2 ||
            !TryParseTimeToMinutes(parts[0], out startMinutes) ||
            !TryParseTimeToMinutes(parts[1], out endMinutes))
        {
            return false;
        }

        // An end not after the start moves into the next day, e.g. "22:00-06:00" gives 1320 and
        // 360+1440=1800.
        if (endMinutes <= startMinutes)
        {
            endMinutes += 24 * 60;
        }

        return true;
    }

    private static bool IsWithinRange(int emissionMinutes, int startMinutes, int endMinutes)
    {
        // An emission value below 06:00 and below the range start is shifted one day forward
        // before the comparison.
        if (emissionMinutes < startMinutes && emissionMinutes < (6 * 60))
        {
            emissionMinutes += 24 * 60;
        }

        return emissionMinutes >= startMinutes && emissionMinutes <= endMinutes;
    }

    private static int ResolveEmissionStart(OrderTvProgramInfo program)
    {
        // BlockTime takes precedence over StartTime; if neither parses, the exception aborts the
        // whole order.
        if (TryConvertTimeToMinutes(program.BlockTime, out int blockMinutes))
        {
            return blockMinutes;
        }

        if (TryConvertTimeToMinutes(program.StartTime, out int startMinutes))
        {
            return startMinutes;
        }

        throw new InvalidOperationException("Unable to parse UNA TV program time.");
    }

    private static bool TryConvertTimeToMinutes(object? value, out int totalMinutes)
    {
        totalMinutes = 0;

        // DateTime values become HH:mm. TimeSpan uses whole total hours, so 1 day 2 hours becomes
        // "26:00". A double is read as an OLE Automation date, e.g. 0.25 becomes "06:00". Other
        // values use their trimmed text.
        string? normalized = value switch
        {
            DateTime dateTimeValue => dateTimeValue.ToString("HH:mm", CultureInfo.InvariantCulture),
            TimeSpan timeSpanValue => $"{(int)timeSpanValue.TotalHours:00}:{timeSpanValue.Minutes:00}",
            double oaDateValue => DateTime.FromOADate(oaDateValue).ToString("HH:mm", CultureInfo.InvariantCulture),
            _ => value?.ToString()?.Trim() ?? string.Empty
        };

        return TryParseTimeToMinutes(normalized, out totalMinutes);
    }

    private static bool TryParseTimeToMinutes(string? timeText, out int totalMinutes)
    {
        totalMinutes = 0;
        if (string.IsNullOrWhiteSpace(timeText))
        {
            return false;
        }

        // Dots count as separators, so "21.30" reads as 21:30; seconds and any later parts are
        // ignored.
        string[] parts = timeText.Trim().Replace('.', ':').Replace(" ", string.Empty).Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hours) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes))
        {
            return false;
        }

        // Hours 0 to 5 belong to the previous broadcast day, e.g. "01:15" gives 25*60+15 = 1515.
        if (hours < 6)
        {
            hours += 24;
        }

        totalMinutes = (hours * 60) + minutes;
        return true;
    }

    private static string? NormalizeScheduledValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmedValue = value.Trim();
        return trimmedValue.Length == 0 ? null : trimmedValue;
    }

    private static void MergeScheduledValue(ExcelRange cell, string value)
    {
        // The existing cell text is split on slashes and line breaks, and new tokens are appended
        // only if absent (ordinal). "A/B" merged with "B/C" gives "A/B/C", and line breaks are
        // rewritten as slashes.
        string? currentValue = NormalizeScheduledValue(cell.Text);
        if (currentValue == null)
        {
            cell.Value = value;
            return;
        }

        List<string> currentTokens = currentValue
            .Replace("\n", "/")
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .ToList();

        IEnumerable<string> incomingTokens = value
            .Replace("\n", "/")
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0);

        foreach (string token in incomingTokens)
        {
            if (!currentTokens.Contains(token, StringComparer.Ordinal))
            {
                currentTokens.Add(token);
            }
        }

        cell.Value = string.Join("/", currentTokens);
    }
}
