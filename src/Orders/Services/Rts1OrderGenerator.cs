/*
 * Fills the first worksheet of an Excel template with a monthly TV order for the "RTS_1" media
 * house and saves it as a new file. Order data comes from MediaHouseOrderExtractionService; this
 * class then writes the client, spot list, month and per-day letters into fixed cells. Each
 * program's day letters are aligned to the selected month by offsetting from the plan's start
 * date. Unused program rows are hidden, and count formulas are written per row and per day column.
 * Cell E76 is set to 1.
 */
namespace CampaignEditor.Orders.Services {
    public class Rts1OrderGenerator {
        private readonly MediaHouseOrderExtractionService _extractionService;
        public Rts1OrderGenerator(MediaHouseOrderExtractionService extractionService) {
            _extractionService = extractionService;
        }
        public void GenerateMediaHouseOrder(string inputFilePath, string templateFilePath, string outputFilePath, System.DateTime selectedMonth, CampaignEditor.Orders.Models.OrderMediaPlanSource source = CampaignEditor.Orders.Models.OrderMediaPlanSource.Listing) {
            if (!System.IO.File.Exists(templateFilePath)) {
                throw new System.IO.FileNotFoundException("Template file was not found.", templateFilePath);
            }
            // Extraction runs before the template is opened, so extraction failures surface before
            // any workbook work.
            CampaignEditor.Orders.Models.OrderExtractionInfo orderInfo = _extractionService.ExtractOrderInfo(inputFilePath, "RTS_1", source);
            using OfficeOpenXml.ExcelPackage excelPackage = new OfficeOpenXml.ExcelPackage(new System.IO.FileInfo(templateFilePath));
            // Only the first worksheet is filled; any other sheets are saved unchanged.
            OfficeOpenXml.ExcelWorksheet worksheet = System.Linq.Enumerable.FirstOrDefault<OfficeOpenXml.ExcelWorksheet>(excelPackage.Workbook.Worksheets);
            if (worksheet == null) {
                throw new System.InvalidOperationException("The selected template does not contain any worksheets.");
            }
            worksheet.Cells[1, 3].Value = orderInfo.Client;
            for (int i = 0; i < orderInfo.Tvcs.Count; i++) {
                CampaignEditor.Orders.Models.OrderTvcInfo tvcInfo = orderInfo.Tvcs[i];
                // The first five spots go to rows 6–10 in columns B and E. From the sixth on, rows
                // restart at 6 in columns G and R, so index 5 lands in G6.
                if (i >= 5) {
                    worksheet.Cells[1 + i, 7].Value = tvcInfo.MediaName;
                    worksheet.Cells[1 + i, 18].Value = tvcInfo.Duration;
                } else {
                    worksheet.Cells[6 + i, 2].Value = tvcInfo.MediaName;
                    worksheet.Cells[6 + i, 5].Value = tvcInfo.Duration;
                }
            }
            System.DateTime targetMonthStart = new System.DateTime(selectedMonth.Year, selectedMonth.Month, 1);
            System.DateTime targetMonthEnd = new System.DateTime(targetMonthStart.Year, targetMonthStart.Month, System.DateTime.DaysInMonth(targetMonthStart.Year, targetMonthStart.Month));
            // ParseExact throws FormatException unless StartDate is exactly in dd.MM.yyyy form.
            System.DateTime planStartDate = System.DateTime.ParseExact(orderInfo.StartDate, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            worksheet.Cells[5, 8].Value = System.DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            worksheet.Cells[10, 21].Value = targetMonthStart.Month;
            worksheet.Cells[10, 24].Value = targetMonthStart.Year;
            worksheet.Cells[76, 5].Value = 1;
            // Worked example: for a 30-day month the count is 29, and the inclusive loops below
            // cover all 30 days. For a plan starting 15.03 with March selected, planStartOffset is
            // -14, so day offset 14 reads letter index 0.
            int targetDayCount = (targetMonthEnd - targetMonthStart).Days;
            int planStartOffset = (targetMonthStart - planStartDate).Days;
            int dailyFrequencyRow = FindDailyFrequencyRow(worksheet);
            // The program area runs from row 13 to the row above the "DAILY FREQUENCY" marker in
            // column B. If there is no marker, it ends at row 66.
            int maxTvProgramRow = dailyFrequencyRow > 0 ? dailyFrequencyRow - 1 : 66;
            // Template content in columns B–AN of the program area is cleared and rows are
            // unhidden, so stale rows never mix with new data.
            for (int row = 13; row <= maxTvProgramRow; row++) {
                worksheet.Row(row).Hidden = false;
                for (int column = 2; column <= 40; column++) {
                    worksheet.Cells[row, column].Value = null;
                }
            }
            int currentRow = 13;
            foreach (CampaignEditor.Orders.Models.OrderTvProgramInfo tvProgramInfo in orderInfo.TvPrograms) {
                if (currentRow > maxTvProgramRow) {
                    break;
                }
                // A program is skipped when every letter inside the month window is blank or
                // whitespace, or when the window falls outside its letters entirely.
                bool hasOnlyEmptyScheduledLetters = true;
                for (int dayOffset = 0; dayOffset <= targetDayCount; dayOffset++) {
                    int scheduledLetterIndex = dayOffset + planStartOffset;
                    if (scheduledLetterIndex >= 0) {
                        if (scheduledLetterIndex >= tvProgramInfo.ScheduledLetters.Count) {
                            break;
                        }
                        if (!string.IsNullOrWhiteSpace(tvProgramInfo.ScheduledLetters[scheduledLetterIndex])) {
                            hasOnlyEmptyScheduledLetters = false;
                            break;
                        }
                    }
                }
                if (hasOnlyEmptyScheduledLetters) {
                    continue;
                }
                worksheet.Row(currentRow).Hidden = false;
                // Writing stops if this row's column B already holds the marker text, so the
                // marker row is never overwritten.
                if ((worksheet.Cells[currentRow, 2].Text ?? string.Empty).Contains("DAILY FREQUENCY", System.StringComparison.OrdinalIgnoreCase)) {
                    break;
                }
                worksheet.Cells[currentRow, 2].Value = tvProgramInfo.TvShow;
                worksheet.Cells[currentRow, 3].Value = tvProgramInfo.StartTime;
                worksheet.Cells[currentRow, 4].Value = FormatBlockType(tvProgramInfo.BlockType);
                for (int dayOffset = 0; dayOffset <= targetDayCount; dayOffset++) {
                    int scheduledLetterIndex = dayOffset + planStartOffset;
                    if (scheduledLetterIndex >= 0) {
                        if (scheduledLetterIndex >= tvProgramInfo.ScheduledLetters.Count) {
                            break;
                        }
                        string scheduledLetter = tvProgramInfo.ScheduledLetters[scheduledLetterIndex];
                        // Because targetMonthStart.Day is always 1, this resolves to column 6 +
                        // dayOffset. Day 1 lands in F and day 31 in AJ, the range the row formula
                        // below sums.
                        worksheet.Cells[currentRow, targetMonthStart.Day - 1 + 6 + dayOffset].Value = scheduledLetter;
                    }
                }
                // Column AK sums the text lengths across F:AJ, so a two-character cell adds 2.
                worksheet.Cells[currentRow, 37].Formula = $"SUMPRODUCT(LEN(F{currentRow}:AJ{currentRow}))";
                currentRow++;
            }
            // Rows left over between the last written program and the end of the area are hidden.
            for (int hiddenRow = currentRow; hiddenRow <= maxTvProgramRow; hiddenRow++) {
                worksheet.Row(hiddenRow).Hidden = true;
            }
            // Row 67 gets one total per day column, F to AJ, always over rows 13–66 regardless of
            // where the marker was found.
            for (int totalColumn = 6; totalColumn <= 36; totalColumn++) {
                string excelColumnName = GetExcelColumnName(totalColumn);
                worksheet.Cells[67, totalColumn].Formula = $"SUMPRODUCT(LEN({excelColumnName}13:{excelColumnName}66))";
            }
            // A bare file name yields an empty directory name, and then no folder is created.
            string directoryName = System.IO.Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(directoryName)) {
                System.IO.Directory.CreateDirectory(directoryName);
            }
            excelPackage.SaveAs(new System.IO.FileInfo(outputFilePath));
        }
        /// <summary>
        /// Trims and upper-cases the input. The four listed values map to "SECA", and anything
        /// else, including null or empty, maps to "ISPRED".
        /// </summary>
        private static string FormatBlockType(string blockType) {
            switch ((blockType?.Trim() ?? string.Empty).ToUpperInvariant()) {
            case "BREAK INSIDE":
                return "SECA";
            case "CUT":
                return "SECA";
            case "INS":
                return "SECA";
            case "INSIDE":
                return "SECA";
            default:
                return "ISPRED";
            }
        }
        /// <summary>
        /// Scans column B from row 13 to the last used row. Returns 0 when the sheet is empty or
        /// the marker is absent.
        /// </summary>
        private static int FindDailyFrequencyRow(OfficeOpenXml.ExcelWorksheet worksheet) {
            int rowCount = worksheet.Dimension?.End.Row ?? 0;
            for (int row = 13; row <= rowCount; row++) {
                if ((worksheet.Cells[row, 2].Text ?? string.Empty).Contains("DAILY FREQUENCY", System.StringComparison.OrdinalIgnoreCase)) {
                    return row;
                }
            }
            return 0;
        }
        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. Example: 36 gives
        /// remainder 9 ('J'), then (36-9)/26 = 1 gives 'A', which yields "AJ".
        /// </summary>
        private static string GetExcelColumnName(int columnNumber) {
            string columnName = string.Empty;
            while (columnNumber > 0) {
                int remainder = (columnNumber - 1) % 26;
                columnName = System.Convert.ToChar(65 + remainder).ToString() + columnName;
                columnNumber = (columnNumber - remainder) / 26;
            }
            return columnName;
        }
    }
}
