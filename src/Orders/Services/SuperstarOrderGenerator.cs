/*
 * Builds a SUPERSTAR order workbook from a template and an input order file. The extraction
 * service supplies client, campaign, spots and per-day program letters. The template's first
 * worksheet is cut down to the single month block for the selected month. Month blocks are found
 * by scanning column G for Serbian month names, and the sheet is rescanned after the other blocks
 * are deleted because rows shift. Count formulas are written before the schedule is filled. Each
 * program's letters go into the program row whose time is closest to the program's time, and the
 * result is saved to the output path.
 */
using CampaignEditor.Orders.Models;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CampaignEditor.Orders.Services
{
    public class SuperstarOrderGenerator
    {
        /// <summary>
        /// Row layout of one month block: StartRow holds the month name in column G, HeaderRow (the
        /// next row) holds day labels, program rows follow, and TotalRow closes the block.
        /// </summary>
        private sealed class MonthSection
        {
            public string MonthName { get; set; } = string.Empty;
            public int StartRow { get; set; }
            public int EndRow { get; set; }
            public int HeaderRow { get; set; }
            public int FirstProgramRow { get; set; }
            public int LastProgramRow { get; set; }
            public int TotalRow { get; set; }
        }

        /// <summary>
        /// Fixed header cells in column D, rows 3 to 6, that receive client, campaign, period and
        /// date.
        /// </summary>
        private const int ClientRow = 3;
        private const int ClientColumn = 4;
        private const int CampaignRow = 4;
        private const int CampaignColumn = 4;
        private const int PeriodRow = 5;
        private const int PeriodColumn = 4;
        private const int DateRow = 6;
        private const int DateColumn = 4;
        /// <summary>
        /// The month label and the first day both sit in column G, so a day offset added to either
        /// column lands on the same cell.
        /// </summary>
        private const int MonthLabelColumn = 7;
        private const int TimeColumn = 5;
        private const int FirstDateColumn = 7;

        private readonly MediaHouseOrderExtractionService _extractionService;

        public SuperstarOrderGenerator(MediaHouseOrderExtractionService extractionService)
        {
            _extractionService = extractionService;
        }

        /// <summary>
        /// Throws if the template is missing, has no worksheet, lacks the selected month block, has
        /// no findable total row, or if the order's StartDate is not in dd.MM.yyyy form.
        /// </summary>
        public void GenerateOrder(string inputFilePath, string templateFilePath, string outputFilePath, DateTime selectedMonthStart, OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
        {
            if (!File.Exists(templateFilePath))
            {
                throw new FileNotFoundException("Template file was not found.", templateFilePath);
            }

            var orderInfo = _extractionService.ExtractOrderInfo(inputFilePath, "SUPERSTAR", source);

            using var package = new ExcelPackage(new FileInfo(templateFilePath));
            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
            if (worksheet == null)
            {
                throw new InvalidOperationException("The selected template does not contain any worksheets.");
            }

            var selectedMonthName = GetSerbianMonthName(selectedMonthStart.Month).ToUpperInvariant();
            var sections = GetMonthSections(worksheet);
            var selectedSection = sections.FirstOrDefault(section => string.Equals(section.MonthName, selectedMonthName, StringComparison.OrdinalIgnoreCase));

            if (selectedSection == null)
            {
                throw new InvalidOperationException($"The selected SUPERSTAR template does not contain the month block '{selectedMonthName}'.");
            }

            // Other months are deleted before any values are written. The rescan is needed because
            // the selected block's rows move up when earlier blocks are removed.
            DeleteOtherMonthSections(worksheet, sections, selectedSection);
            sections = GetMonthSections(worksheet);
            selectedSection = sections.First(section => string.Equals(section.MonthName, selectedMonthName, StringComparison.OrdinalIgnoreCase));

            // At most five spots are written, into rows 3 to 7 of columns G to I; extra spots are
            // ignored.
            for (var spotIndex = 0; spotIndex < orderInfo.Tvcs.Count && spotIndex < 5; spotIndex++)
            {
                var tvc = orderInfo.Tvcs[spotIndex];
                worksheet.Cells[3 + spotIndex, 7].Value = tvc.MediaName;
                worksheet.Cells[3 + spotIndex, 8].Value = tvc.Duration;
                worksheet.Cells[3 + spotIndex, 9].Value = tvc.Letter;
            }

            var selectedPeriodStart = new DateTime(selectedMonthStart.Year, selectedMonthStart.Month, 1);
            var selectedPeriodEnd = new DateTime(selectedPeriodStart.Year, selectedPeriodStart.Month, DateTime.DaysInMonth(selectedPeriodStart.Year, selectedPeriodStart.Month));
            var firstOrderDate = DateTime.ParseExact(orderInfo.StartDate, "dd.MM.yyyy", CultureInfo.InvariantCulture);
            // Offset in days from the order's first day to the first of the selected month; it
            // maps a day column to an index in ScheduledLetters. Example: an order starting 15.03
            // gives -14 for March (days 1 to 14 are skipped) and 17 for April (1 April reads index
            // 17).
            var selectedMonthOffset = (selectedPeriodStart - firstOrderDate).Days;

            worksheet.Cells[ClientRow, ClientColumn].Value = orderInfo.Client;
            worksheet.Cells[CampaignRow, CampaignColumn].Value = orderInfo.Campaign;
            // Only the first three letters of the month name go into the period cell, for example
            // "MAR" for March.
            worksheet.Cells[PeriodRow, PeriodColumn].Value = GetSerbianMonthName(selectedPeriodStart.Month).ToUpperInvariant().Substring(0, 3);
            worksheet.Cells[DateRow, DateColumn].Value = orderInfo.Date;
            worksheet.Cells[selectedSection.StartRow, MonthLabelColumn].Value = GetSerbianMonthName(selectedPeriodStart.Month).ToUpperInvariant();

            var dayCount = GetDayCount(worksheet, selectedSection.HeaderRow);
            ClearExistingScheduleValues(worksheet, selectedSection, dayCount);
            // Writing the formulas also writes "Argins" into the header cell just after the last
            // day, which is the marker GetDayCount stops at.
            ApplyCountFormulas(worksheet, selectedSection, dayCount);

            foreach (var program in orderInfo.TvPrograms)
            {
                var emissionMinutes = ResolveEmissionMinutes(program);
                var targetRow = FindClosestTimestampRow(worksheet, selectedSection, emissionMinutes);

                if (!targetRow.HasValue)
                {
                    continue;
                }

                // The loop stops at whichever is smaller: the template's day columns or the days
                // in the selected month.
                for (var dayOffset = 0; dayOffset < dayCount && dayOffset <= (selectedPeriodEnd - selectedPeriodStart).Days; dayOffset++)
                {
                    var orderIndex = dayOffset + selectedMonthOffset;
                    if (orderIndex < 0)
                    {
                        continue;
                    }

                    // Past the end of the program's schedule, no later day can have a value, so
                    // the loop ends.
                    if (orderIndex >= program.ScheduledLetters.Count)
                    {
                        break;
                    }

                    var normalizedValue = NormalizeScheduledValue(program.ScheduledLetters[orderIndex]);
                    if (normalizedValue == null)
                    {
                        continue;
                    }

                    // If several programs resolve to the same row, their letters for a day are
                    // merged into one cell rather than overwritten.
                    var targetCell = worksheet.Cells[targetRow.Value, MonthLabelColumn + dayOffset];
                    MergeScheduledValue(targetCell, normalizedValue);
                }
            }

            // The output directory is created when the output path names one; a bare file name
            // saves relative to the working directory.
            var targetDirectory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            package.SaveAs(new FileInfo(outputFilePath));
        }

        private static List<MonthSection> GetMonthSections(ExcelWorksheet worksheet)
        {
            var sections = new List<MonthSection>();
            // An empty sheet has no Dimension, so no rows are scanned and the list stays empty.
            var lastRow = worksheet.Dimension?.End.Row ?? 0;

            for (var row = 1; row <= lastRow; row++)
            {
                var value = worksheet.Cells[row, MonthLabelColumn].Text?.Trim() ?? string.Empty;
                if (!IsMonthName(value))
                {
                    continue;
                }

                sections.Add(new MonthSection
                {
                    MonthName = value.ToUpperInvariant(),
                    StartRow = row
                });
            }

            for (var index = 0; index < sections.Count; index++)
            {
                var section = sections[index];
                // Each block ends one row before the next month label; the last block runs to the
                // sheet's last used row.
                section.EndRow = index < sections.Count - 1 ? sections[index + 1].StartRow - 1 : worksheet.Dimension?.End.Row ?? sections[index].StartRow;
                // The header is assumed to be the row right after the month label, and program
                // rows run from the row after the header up to the row before the total.
                sections[index].HeaderRow = sections[index].StartRow + 1;
                sections[index].TotalRow = FindTotalRow(worksheet, sections[index].StartRow, sections[index].EndRow);
                sections[index].FirstProgramRow = sections[index].HeaderRow + 1;
                sections[index].LastProgramRow = sections[index].TotalRow - 1;
            }

            return sections;
        }

        private static void DeleteOtherMonthSections(ExcelWorksheet worksheet, IEnumerable<MonthSection> sections, MonthSection selectedSection)
        {
            // Deleting from the bottom up keeps the StartRow of each section still to be deleted
            // valid. Rows go one at a time: EPPlus 4.5.3.3 shifts sparse columns wrongly when a
            // block of several rows is deleted.
            foreach (var section in sections.Where(section => !string.Equals(section.MonthName, selectedSection.MonthName, StringComparison.OrdinalIgnoreCase)).OrderByDescending(section => section.StartRow))
            {
                // Each DeleteRow shifts the following row up into StartRow, so deleting StartRow
                // once per row in the block (EndRow - StartRow + 1 times) removes the whole block.
                for (var row = section.StartRow; row <= section.EndRow; row++)
                    worksheet.DeleteRow(section.StartRow);
            }
        }

        /// <summary>
        /// Looks in column C for the first row whose text starts with Total, Ukupno or Argins.
        /// </summary>
        private static int FindTotalRow(ExcelWorksheet worksheet, int startRow, int endRow)
        {
            for (var row = startRow; row <= endRow; row++)
            {
                var value = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty;
                if (value.StartsWith("Total", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("Ukupno", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("Argins", StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }

            // If no label is found, the total row is taken to be 15 rows below the month label
            // (row 10 gives 25), as long as that row is still inside the block.
            var fallbackRow = startRow + 15;
            if (fallbackRow <= endRow)
            {
                return fallbackRow;
            }

            throw new InvalidOperationException("Unable to find the total row inside the SUPERSTAR month block.");
        }

        /// <summary>
        /// Counts consecutive non-empty header cells from column G. It stops at the first blank
        /// cell or at "Argins", so a template that already has the count column still yields only
        /// the day columns.
        /// </summary>
        private static int GetDayCount(ExcelWorksheet worksheet, int headerRow)
        {
            var dayCount = 0;
            for (var column = FirstDateColumn; column <= (worksheet.Dimension?.End.Column ?? FirstDateColumn); column++)
            {
                var value = worksheet.Cells[headerRow, column].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value) || value.Equals("Argins", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                dayCount++;
            }

            return dayCount;
        }

        private static void ClearExistingScheduleValues(ExcelWorksheet worksheet, MonthSection section, int dayCount)
        {
            for (var row = section.FirstProgramRow; row <= section.LastProgramRow; row++)
            {
                for (var column = FirstDateColumn; column < FirstDateColumn + dayCount; column++)
                {
                    worksheet.Cells[row, column].Value = null;
                }
            }
        }

        private static void ApplyCountFormulas(ExcelWorksheet worksheet, MonthSection section, int dayCount)
        {
            // The count column sits right after the last day. With 31 days it is column 38 (AL),
            // and the day range is G to AK.
            var countColumn = FirstDateColumn + dayCount;
            worksheet.Cells[section.HeaderRow, countColumn].Value = "Argins";

            for (var row = section.FirstProgramRow; row <= section.LastProgramRow; row++)
            {
                var startColumnName = GetExcelColumnName(FirstDateColumn);
                var endColumnName = GetExcelColumnName(countColumn - 1);
                var rowCountRange = $"{startColumnName}{row}:{endColumnName}{row}";
                // Each program row gets the number of spots scheduled across its days.
                worksheet.Cells[row, countColumn].Formula = BuildSpotCountFormula(rowCountRange);
            }

            for (var column = FirstDateColumn; column < countColumn; column++)
            {
                var columnName = GetExcelColumnName(column);
                var dayRange = $"{columnName}{section.FirstProgramRow}:{columnName}{section.LastProgramRow}";
                // The total row gets a per-day spot count over all program rows. The cell under
                // the count column sums the row counts.
                worksheet.Cells[section.TotalRow, column].Formula = BuildSpotCountFormula(dayRange);
            }

            var totalCountColumnName = GetExcelColumnName(countColumn);
            worksheet.Cells[section.TotalRow, countColumn].Formula = $"SUM({totalCountColumnName}{section.FirstProgramRow}:{totalCountColumnName}{section.LastProgramRow})";
        }

        private static string BuildSpotCountFormula(string rangeAddress)
        {
            // Counts every character in the range except "/" separators, so a cell "A/B" counts 2
            // and "AB" also counts 2.
            return $"SUMPRODUCT(LEN(SUBSTITUTE({rangeAddress},\"/\",\"\")))";
        }

        /// <summary>
        /// Returns the program row whose time in column E is nearest to the emission time, or null
        /// when no row has a parseable time. On a tie, the earlier row wins because only a strictly
        /// smaller difference replaces the best.
        /// </summary>
        private static int? FindClosestTimestampRow(ExcelWorksheet worksheet, MonthSection section, int emissionMinutes)
        {
            int? bestRow = null;
            var bestDifference = int.MaxValue;

            for (var row = section.FirstProgramRow; row <= section.LastProgramRow; row++)
            {
                if (!TryConvertTimeToMinutes(worksheet.Cells[row, TimeColumn].Value, out var blockMinutes))
                {
                    continue;
                }

                var difference = GetCircularDifference(emissionMinutes, blockMinutes);
                if (difference >= bestDifference)
                {
                    continue;
                }

                bestDifference = difference;
                bestRow = row;
            }

            return bestRow;
        }

        /// <summary>
        /// BlockTime is preferred; StartTime is used only when BlockTime cannot be parsed.
        /// </summary>
        private static int ResolveEmissionMinutes(OrderTvProgramInfo program)
        {
            if (TryConvertTimeToMinutes(program.BlockTime, out var blockMinutes))
            {
                return blockMinutes;
            }

            if (TryConvertTimeToMinutes(program.StartTime, out var startMinutes))
            {
                return startMinutes;
            }

            throw new InvalidOperationException("Unable to parse the SUPERSTAR program time.");
        }

        /// <summary>
        /// Distance on a 24-hour clock, so times across midnight are close. Example: 23:50 (1430)
        /// and 00:10 (10) give |1420| % 1440 = 1420, then min(1420, 20) = 20.
        /// </summary>
        private static int GetCircularDifference(int firstMinutes, int secondMinutes)
        {
            var difference = Math.Abs(firstMinutes - secondMinutes) % (24 * 60);
            return Math.Min(difference, (24 * 60) - difference);
        }

        /// <summary>
        /// Accepts DateTime, TimeSpan, an OLE Automation date serial (0.5 is 12:00), or text. Every
        /// form is reduced to hours and minutes, and any date part or seconds are dropped.
        /// </summary>
        private static bool TryConvertTimeToMinutes(object? value, out int totalMinutes)
        {
            totalMinutes = 0;
            var text = value switch
            {
                DateTime dateTime => dateTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                TimeSpan timeSpan => $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}",
                double serial => DateTime.FromOADate(serial).ToString("HH:mm", CultureInfo.InvariantCulture),
                _ => value?.ToString()?.Trim() ?? string.Empty
            };

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Dots are accepted as separators, so "19.30" becomes "19:30" and yields 1170. For
            // "7:05:30", only the first two parts are read, giving 425.
            var normalized = text.Trim().Replace('.', ':').Replace(" ", string.Empty);
            var parts = normalized.Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
            {
                return false;
            }

            // Hours are not range-checked, so "25:00" gives 1500; the circular difference later
            // folds it back to 01:00.
            totalMinutes = (hours * 60) + minutes;
            return true;
        }

        private static string? NormalizeScheduledValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        /// <summary>
        /// An empty cell takes the value as given. Otherwise each part of the new value, split on
        /// "/" or newlines, is appended with "/". Example: "A" plus "B\nC" becomes "A/B/C".
        /// </summary>
        private static void MergeScheduledValue(ExcelRange cell, string value)
        {
            var existing = NormalizeScheduledValue(cell.Text);
            if (existing == null)
            {
                cell.Value = value;
                return;
            }

            foreach (var part in value.Replace("\n", "/").Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0))
            {
                existing += "/" + part;
            }

            cell.Value = existing;
        }

        /// <summary>
        /// Matches the upper-case forms returned by GetSerbianMonthName, which is what lets the
        /// selected month be found among the template's labels.
        /// </summary>
        private static bool IsMonthName(string value)
        {
            var normalized = value.ToUpperInvariant();
            return normalized == "JANUAR" ||
                   normalized == "FEBRUAR" ||
                   normalized == "MART" ||
                   normalized == "APRIL" ||
                   normalized == "MAJ" ||
                   normalized == "JUN" ||
                   normalized == "JUL" ||
                   normalized == "AVGUST" ||
                   normalized == "SEPTEMBAR" ||
                   normalized == "OKTOBAR" ||
                   normalized == "NOVEMBAR" ||
                   normalized == "DECEMBAR";
        }

        private static string GetSerbianMonthName(int month)
        {
            return month switch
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
                _ => throw new ArgumentOutOfRangeException(nameof(month))
            };
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. Example: 28 gives
        /// modulo 1 ("B"), then (28 - 1) / 26 = 1 gives "A", so the result is "AB".
        /// </summary>
        private static string GetExcelColumnName(int columnNumber)
        {
            if (columnNumber <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(columnNumber));
            }

            var result = string.Empty;
            while (columnNumber > 0)
            {
                var modulo = (columnNumber - 1) % 26;
                result = Convert.ToChar(65 + modulo) + result;
                columnNumber = (columnNumber - modulo) / 26;
            }

            return result;
        }
    }
}
