/*
 * Fills a multi-sheet Excel order template from the extracted media plan, starting at a chosen
 * week. GenerateOrder writes client, campaign, product and TVC details to the first sheet and
 * clears and prepares up to four sheets. It then writes one row per program (rows 40 to 129) on
 * the first sheet and spreads each program's daily codes over the sheets, fourteen days per sheet
 * in columns E to R. Rows with no non-blank code in the written range are hidden on every sheet
 * before the workbook is saved to the output path.
 */
using System.Globalization;
using System.IO;
using CampaignEditor.Orders.Models;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services;

public class PrvaParticularChannelOrderGenerator
{
    /// <summary>
    /// Program block of the template: rows 40 to 129, so at most 90 programs; row 130 holds the
    /// per-day counts.
    /// </summary>
    private const int FirstProgramRow = 40;
    private const int LastProgramRow = 129;
    private const int MaxWeeklySheets = 4;

    private readonly MediaHouseOrderExtractionService _extractionService;

    public PrvaParticularChannelOrderGenerator(MediaHouseOrderExtractionService extractionService)
    {
        _extractionService = extractionService;
    }

    /// <summary>
    /// Throws when the template is missing or has no sheets, and when StartDate or EndDate is not
    /// in dd.MM.yyyy form.
    /// </summary>
    public void GenerateOrder(string inputFilePath, string templateFilePath, string outputFilePath, DateTime selectedWeekStart, string channelKey, OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
    {
        if (!File.Exists(templateFilePath))
        {
            throw new FileNotFoundException("Template file was not found.", templateFilePath);
        }

        var orderInfo = _extractionService.ExtractOrderInfo(inputFilePath, channelKey, source);

        using var package = new ExcelPackage(new FileInfo(templateFilePath));
        if (package.Workbook.Worksheets.Count == 0)
        {
            throw new InvalidOperationException("The selected template does not contain any worksheets.");
        }

        var primaryWorksheet = package.Workbook.Worksheets.First();
        var worksheets = package.Workbook.Worksheets.Take(Math.Min(MaxWeeklySheets, package.Workbook.Worksheets.Count)).ToList();

        primaryWorksheet.Cells[1, 3].Value = orderInfo.Client;
        primaryWorksheet.Cells[2, 3].Value = orderInfo.Campaign;
        primaryWorksheet.Cells[3, 3].Value = orderInfo.ProductId;
        primaryWorksheet.Cells[37, 5].Value = selectedWeekStart.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

        // For example, a key 'ABC_DEF' becomes 'abc def'.
        var channelLabel = channelKey.ToLowerInvariant().Replace('_', ' ');

        // Only the first sheet has its columns A to R cleared and relabeled; later sheets keep
        // columns A to D and lose only their day cells.
        for (var weekIndex = 0; weekIndex < worksheets.Count; weekIndex++)
        {
            PrepareWorksheet(worksheets[weekIndex], channelLabel, weekIndex > 0);
            ApplySpotcodeCountFormulas(worksheets[weekIndex]);
        }

        // TVC rows run from 6 to 100, so at most 95 TVCs are written, and column E is blanked for
        // each one written.
        for (var tvcIndex = 0; tvcIndex < orderInfo.Tvcs.Count && 6 + tvcIndex <= 100; tvcIndex++)
        {
            var tvc = orderInfo.Tvcs[tvcIndex];
            primaryWorksheet.Cells[6 + tvcIndex, 2].Value = tvc.MediaName;
            primaryWorksheet.Cells[6 + tvcIndex, 3].Value = tvc.Duration;
            primaryWorksheet.Cells[6 + tvcIndex, 4].Value = tvc.Letter;
            primaryWorksheet.Cells[6 + tvcIndex, 5].Value = string.Empty;
        }

        var orderStartDate = DateTime.ParseExact(orderInfo.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
        var orderEndDate = DateTime.ParseExact(orderInfo.EndDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
        // Both offsets count days from the order start. Example: an order from day 0 to day 27,
        // with the week starting on day 7, gives selectedWeekOffset 7 and lastAvailableDayOffset
        // 27. dayCount below is then 21, and schedule indexes 7 to 27 are written.
        var selectedWeekOffset = (selectedWeekStart.Date - orderStartDate.Date).Days;
        var lastAvailableDayOffset = (orderEndDate.Date - orderStartDate.Date).Days;

        for (var programIndex = 0; programIndex < orderInfo.TvPrograms.Count; programIndex++)
        {
            var row = FirstProgramRow + programIndex;
            if (row > LastProgramRow)
            {
                break;
            }

            var program = orderInfo.TvPrograms[programIndex];
            primaryWorksheet.Cells[row, 1].Value = channelLabel;
            primaryWorksheet.Cells[row, 2].Value = program.TvShow;
            primaryWorksheet.Cells[row, 3].Value = ResolveBreakTime(program);
            primaryWorksheet.Cells[row, 4].Value = program.Weekday;

            var isEmpty = true;
            // Runs to the order end, not just one week. A negative week offset enlarges the count,
            // and the first days are then skipped below.
            var dayCount = Math.Max(0, lastAvailableDayOffset + 1 - selectedWeekOffset);
            
            for (var dayIndex = 0; dayIndex < dayCount; dayIndex++)
            {
                var scheduledValueIndex = dayIndex + selectedWeekOffset;

                if (scheduledValueIndex < 0)
                {
                    continue;
                }
                
                if (scheduledValueIndex >= program.ScheduledLetters.Count)
                {
                    break;
                }

                // Each sheet takes 14 days, so dayIndex 15 goes to sheet 1, column 5 + 1 (F). Days
                // past the last sheet, beyond 56 with four sheets, are dropped.
                var worksheetIndex = dayIndex / 14;

                if (worksheetIndex >= worksheets.Count)
                {
                    break;
                }

                var scheduledValue = program.ScheduledLetters[scheduledValueIndex];
                if (!string.IsNullOrWhiteSpace(scheduledValue))
                {
                    isEmpty = false;
                }

                // Blank and null codes are written too, so every in-range cell ends up holding
                // exactly its schedule value.
                worksheets[worksheetIndex].Cells[row, 5 + dayIndex % 14].Value = scheduledValue;
            }

            foreach (var worksheet in worksheets)
            {
                // The same row index is hidden or shown on every sheet, based on the codes from
                // the whole written range.
                worksheet.Row(row).Hidden = isEmpty;
            }
        }

        var outputDirectory = Path.GetDirectoryName(outputFilePath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        package.SaveAs(new FileInfo(outputFilePath));
    }

    /// <summary>
    /// Unhides every program row and clears its values. On the first sheet, columns A to R are
    /// cleared and column A is refilled with the channel label; on other sheets only the day
    /// columns E to R are cleared.
    /// </summary>
    private static void PrepareWorksheet(ExcelWorksheet worksheet, string channelLabel, bool preserveLinkedProgramColumns)
    {
        for (var row = FirstProgramRow; row <= LastProgramRow; row++)
        {
            worksheet.Row(row).Hidden = false;

            if (!preserveLinkedProgramColumns)
            {
                for (var column = 1; column <= 18; column++)
                {
                    worksheet.Cells[row, column].Value = null;
                }

                worksheet.Cells[row, 1].Value = channelLabel;
            }
            else
            {
                for (var column = 5; column <= 18; column++)
                {
                    worksheet.Cells[row, column].Value = null;
                }
            }
        }
    }

    /// <summary>
    /// Prefers the block time and falls back to the program start when the block time formats to
    /// blank.
    /// </summary>
    private static string ResolveBreakTime(OrderTvProgramInfo program)
    {
        var blockTime = FormatTime(program.BlockTime);
        if (!string.IsNullOrWhiteSpace(blockTime))
        {
            return blockTime;
        }

        return FormatTime(program.StartTime);
    }

    /// <summary>
    /// Does the same 'HH:mm' normalization as the Pink start-time formatting, but without minute
    /// rounding. Hours under 6 get 24 added, so '01:15' becomes '25:15'. A value with no colon, or
    /// whose parts do not parse as integers, is returned as given instead of throwing.
    /// </summary>
    private static string FormatTime(object? value)
    {
        var rawValue = value switch
        {
            DateTime dateTime => dateTime.ToString("HH:mm", CultureInfo.InvariantCulture),
            TimeSpan timeSpan => $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}",
            double oaDate => DateTime.FromOADate(oaDate).ToString("HH:mm", CultureInfo.InvariantCulture),
            _ => value?.ToString()?.Trim() ?? string.Empty
        };

        if (string.IsNullOrWhiteSpace(rawValue) || !rawValue.Contains(':'))
        {
            return rawValue;
        }

        var parts = rawValue.Split(':');
        if (!int.TryParse(parts[0], out var hours) || !int.TryParse(parts[1], out var minutes))
        {
            return rawValue;
        }

        if (hours < 6)
        {
            hours += 24;
        }

        return $"{hours:00}:{minutes:00}";
    }

    /// <summary>
    /// Column S gets each row's total text length over E to R, and row 130 gets each day column's
    /// total over rows 40 to 129. LEN counts every character, including any separators, so 'A/B'
    /// counts 3.
    /// </summary>
    private static void ApplySpotcodeCountFormulas(ExcelWorksheet worksheet)
    {
        for (var row = FirstProgramRow; row <= LastProgramRow; row++)
        {
            worksheet.Cells[row, 19].Formula = $"SUMPRODUCT(LEN(E{row}:R{row}))";
        }

        for (var column = 5; column <= 18; column++)
        {
            var columnName = GetExcelColumnName(column);
            worksheet.Cells[130, column].Formula = $"SUMPRODUCT(LEN({columnName}{FirstProgramRow}:{columnName}{LastProgramRow}))";
        }
    }

    /// <summary>
    /// Uses the same bijective base-26 conversion as PinkTemplateFormulaHelper; here only columns 5
    /// to 18 (E to R) are converted.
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
