/*
 * Builds the "RTS_2" monthly TV order by loading the first worksheet of an Excel template and
 * writing fixed cells from the extracted plan. It writes the client, the spot list, the month, and
 * each program's day letters, aligned to the selected month through the plan's start date. Empty
 * program rows are hidden, and count formulas are written per row and per day column before the
 * file is saved. Cell E76 is set to 2.
 */
namespace CampaignEditor.Orders.Services {
    public class Rts2OrderGenerator {
        private readonly MediaHouseOrderExtractionService _extractionService;
        public Rts2OrderGenerator(MediaHouseOrderExtractionService extractionService) {
            _extractionService = extractionService;
        }
        public void GenerateMediaHouseOrder(string inputFilePath, string templateFilePath, string outputFilePath, System.DateTime selectedMonth, CampaignEditor.Orders.Models.OrderMediaPlanSource source = CampaignEditor.Orders.Models.OrderMediaPlanSource.Listing) {
            if (!System.IO.File.Exists(templateFilePath)) {
                throw new System.IO.FileNotFoundException("Template file was not found.", templateFilePath);
            }
            // The extraction service is called with the "RTS_2" key before the template is opened.
            CampaignEditor.Orders.Models.OrderExtractionInfo orderInfo = _extractionService.ExtractOrderInfo(inputFilePath, "RTS_2", source);
            using OfficeOpenXml.ExcelPackage excelPackage = new OfficeOpenXml.ExcelPackage(new System.IO.FileInfo(templateFilePath));
            // Only the first worksheet is written; other sheets are saved as they are.
            OfficeOpenXml.ExcelWorksheet worksheet = System.Linq.Enumerable.FirstOrDefault<OfficeOpenXml.ExcelWorksheet>(excelPackage.Workbook.Worksheets);
            if (worksheet == null) {
                throw new System.InvalidOperationException("The selected template does not contain any worksheets.");
            }
            worksheet.Cells[1, 3].Value = orderInfo.Client;
            for (int i = 0; i < orderInfo.Tvcs.Count; i++) {
                CampaignEditor.Orders.Models.OrderTvcInfo tvcInfo = orderInfo.Tvcs[i];
                // Spots 0–4 fill rows 6–10 in columns B and E. Spot 5 and later restart at row 6
                // in columns G and R, so index 6 goes to G7.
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
            // A StartDate not in dd.MM.yyyy form makes ParseExact throw FormatException.
            System.DateTime planStartDate = System.DateTime.ParseExact(orderInfo.StartDate, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            worksheet.Cells[5, 8].Value = System.DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            worksheet.Cells[10, 21].Value = targetMonthStart.Month;
            worksheet.Cells[10, 24].Value = targetMonthStart.Year;
            worksheet.Cells[76, 5].Value = 2;
            // Example: a 31-day month gives 30, and the inclusive loops visit 31 days. With the
            // plan starting 01.02 and March selected, planStartOffset is 28, so day 1 reads letter
            // index 28.
            int targetDayCount = (targetMonthEnd - targetMonthStart).Days;
            int planStartOffset = (targetMonthStart - planStartDate).Days;
            int dailyFrequencyRow = FindDailyFrequencyRow(worksheet);
            // Program rows span from row 13 to the row just above the "DAILY FREQUENCY" marker, or
            // to row 66 when no marker exists.
            int maxTvProgramRow = dailyFrequencyRow > 0 ? dailyFrequencyRow - 1 : 66;
            // Clearing columns B–AN and unhiding every area row stops leftover template values
            // from appearing among the new programs.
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
                // Programs with only blank letters inside the month window, or with no letters in
                // that window at all, take no row.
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
                // No marker check is made here; rows are filled until the area end or the end of
                // the program list.
                worksheet.Row(currentRow).Hidden = false;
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
                        // The month start day is 1, so the column is 6 + dayOffset, from F on day
                        // 1 to AJ on day 31. Negative indexes (days before the plan starts) leave
                        // their cells empty.
                        worksheet.Cells[currentRow, targetMonthStart.Day - 1 + 6 + dayOffset].Value = scheduledLetter;
                    }
                }
                // AK holds the total text length of F:AJ on this row.
                worksheet.Cells[currentRow, 37].Formula = $"SUMPRODUCT(LEN(F{currentRow}:AJ{currentRow}))";
                currentRow++;
            }
            // Area rows after the last program written stay hidden.
            for (int hiddenRow = currentRow; hiddenRow <= maxTvProgramRow; hiddenRow++) {
                worksheet.Row(hiddenRow).Hidden = true;
            }
            // Per-day totals go to row 67 in columns F–AJ and always cover rows 13–66.
            for (int totalColumn = 6; totalColumn <= 36; totalColumn++) {
                string excelColumnName = GetExcelColumnName(totalColumn);
                worksheet.Cells[67, totalColumn].Formula = $"SUMPRODUCT(LEN({excelColumnName}13:{excelColumnName}66))";
            }
            string directoryName = System.IO.Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(directoryName)) {
                System.IO.Directory.CreateDirectory(directoryName);
            }
            // SaveAs writes to the new path; the template file on disk is left unchanged.
            excelPackage.SaveAs(new System.IO.FileInfo(outputFilePath));
        }
        /// <summary>
        /// Null, empty or unlisted values give "ISPRED". The four listed values, compared after
        /// trimming and upper-casing, give "SECA".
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
        /// Returns the first row from 13 on whose column B text contains the marker, ignoring case,
        /// or 0 if there is none.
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
        /// Works as bijective base 26: for example, 6 gives "F", and 27 gives remainder 0 ('A'),
        /// then 1 ('A'), which yields "AA".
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
