/*
 * Static styling helpers for EPPlus worksheets; each public method applies a fixed fill, font,
 * alignment, border or number format either to one cell or to a rectangle given by its corner rows
 * and columns. The colors are static fields built once from hex strings or WPF brushes. Most
 * helpers that draw borders go through SetBorderColor, which boxes every cell in the range, but
 * the ranged main header uses BorderAround to outline only the block. SetInnerBorderColor then
 * draws white lines inside a block, so its call order against the border helpers decides which
 * color the shared interior edges end up with.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Drawing;

namespace CampaignEditor.GarveVia
{
    public static class MHTableTheme
    {
        #region Color

        private static Color HeaderColor = ColorTranslator.FromHtml("#ef3e35");
        /// <summary>
        /// Takes the string form of a WPF brush and converts it through the HTML translator, which
        /// ties this class to the WPF assemblies as well as System.Drawing.
        /// </summary>
        private static Color CellColorDefault = ColorTranslator.FromHtml(System.Windows.Media.Brushes.White.ToString());
        private static Color CellColorPop = ColorTranslator.FromHtml("#f2f2f2");

        private static Color HeaderTextColor = ColorTranslator.FromHtml(System.Windows.Media.Brushes.White.ToString());
        private static Color CellTextColorDefault = ColorTranslator.FromHtml(System.Windows.Media.Brushes.Black.ToString());
        private static Color CellTextColorPop = ColorTranslator.FromHtml(System.Windows.Media.Brushes.Black.ToString());

        /// <summary>
        /// Public, unlike the other colors, so callers can reuse it; the hex value is a mid gray
        /// rather than black.
        /// </summary>
        public static Color BlackBorderColor = ColorTranslator.FromHtml("#808080");
        /// <summary>
        /// Used only by SetInnerBorderColor, so that interior grid lines are white while outer
        /// edges use the gray border color.
        /// </summary>
        private static Color InnerBorderColor = ColorTranslator.FromHtml("#ffffff");

        #endregion
      
        /// <summary>
        /// Single-cell main header: solid header fill, bold white text, a thin gray line on all
        /// four sides, and centered text.
        /// </summary>
        public static void SetMainHeaderStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(HeaderColor);
            worksheet.Cells[rowOff, colOff].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff].Style.Font.Color.SetColor(HeaderTextColor);
            SetBorderColor(worksheet.Cells[rowOff, colOff], ExcelBorderStyle.Thin, BlackBorderColor);
            worksheet.Cells[rowOff, colOff].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        /// <summary>
        /// Range version of the main header; BorderAround outlines only the outer edge of the whole
        /// block, so the cell edges inside it keep whatever borders they already had. This suits a
        /// merged or multi-cell title.
        /// </summary>
        public static void SetMainHeaderStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(HeaderColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(HeaderTextColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Border.BorderAround(ExcelBorderStyle.Thin, BlackBorderColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        /// <summary>
        /// Same as the ranged main header, but it touches no border at all, so any edges already
        /// set on these cells survive.
        /// </summary>
        public static void SetMainHeaderStyleWithoutBorders(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(HeaderColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(HeaderTextColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        /// <summary>
        /// Like the main header but without touching Bold, so a cell that is already bold stays
        /// bold.
        /// </summary>
        public static void SetSecondaryHeaderStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(HeaderColor);
            worksheet.Cells[rowOff, colOff].Style.Font.Color.SetColor(HeaderTextColor);
            SetBorderColor(worksheet.Cells[rowOff, colOff], ExcelBorderStyle.Thin, BlackBorderColor);
            worksheet.Cells[rowOff, colOff].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        /// <summary>
        /// Unlike the ranged main header, this boxes every cell in the range through
        /// SetBorderColor, so each interior edge gets a gray line too.
        /// </summary>
        public static void SetSecondaryHeaderStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(HeaderColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(HeaderTextColor);
            SetBorderColor(worksheet.Cells[rowOff, colOff, rowOff2, colOff2], ExcelBorderStyle.Thin, BlackBorderColor);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        /// <summary>
        /// Highlight style: light gray fill, bold black text, and a gray box around each cell;
        /// alignment is left unchanged.
        /// </summary>
        public static void SetCellPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(CellColorPop);
            worksheet.Cells[rowOff, colOff].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff].Style.Font.Color.SetColor(CellTextColorPop);
            SetBorderColor(worksheet.Cells[rowOff, colOff], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        public static void SetCellPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(CellColorPop);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(CellTextColorPop);
            SetBorderColor(worksheet.Cells[rowOff, colOff, rowOff2, colOff2], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        /// <summary>
        /// Resets a cell to a white fill with black text and a gray box; Bold and alignment are not
        /// touched, so earlier bolding persists.
        /// </summary>
        public static void SetCellDefaultStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(CellColorDefault);
            worksheet.Cells[rowOff, colOff].Style.Font.Color.SetColor(CellTextColorDefault);
            SetBorderColor(worksheet.Cells[rowOff, colOff], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        public static void SetCellDefaultStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(CellColorDefault);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(CellTextColorDefault);
            SetBorderColor(worksheet.Cells[rowOff, colOff, rowOff2, colOff2], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        /// <summary>
        /// Only a range overload exists; it is the default style plus centered text.
        /// </summary>
        public static void SetCellDefaultStyleWithHAlignment(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(CellColorDefault);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(CellTextColorDefault);
            SetBorderColor(worksheet.Cells[rowOff, colOff, rowOff2, colOff2], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        /// <summary>
        /// Changes only the fill; font, borders and format stay as they were, so it can shade cells
        /// without undoing earlier styling.
        /// </summary>
        public static void FillCellPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(CellColorPop);
        }

        public static void FillCellPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(CellColorPop);
        }

        /// <summary>
        /// Fill plus bold black text with no border change, for shading cells whose borders are
        /// drawn elsewhere.
        /// </summary>
        public static void FillCellBoldPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(CellColorPop);
            worksheet.Cells[rowOff, colOff].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff].Style.Font.Color.SetColor(CellTextColorPop);
        }

        public static void FillCellBoldPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(CellColorPop);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Bold = true;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Color.SetColor(CellTextColorPop);
        }

        /// <summary>
        /// Unlike the other pop styles, this sets Bold to false explicitly, so it can undo an
        /// earlier bold; font color is left alone.
        /// </summary>
        public static void SetCellSecondaryPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff].Style.Fill.BackgroundColor.SetColor(CellColorPop);
            worksheet.Cells[rowOff, colOff].Style.Font.Bold = false;
            SetBorderColor(worksheet.Cells[rowOff, colOff], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        public static void SetCellSecondaryPopStyle(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Fill.BackgroundColor.SetColor(CellColorPop);
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Font.Bold = false;
            SetBorderColor(worksheet.Cells[rowOff, colOff, rowOff2, colOff2], ExcelBorderStyle.Thin, BlackBorderColor);
        }

        /// <summary>
        /// Draws white thin lines only between cells of the block: each cell gets a right edge
        /// unless it is in the last column, and a bottom edge unless it is in the last row. For
        /// rows 2 to 3 and columns 1 to 3, the cells (2,1), (2,2), (3,1) and (3,2) get right edges,
        /// row 2 gets bottom edges, and row 3 gets none. The outer outline is never touched, a
        /// single cell gets nothing, and a reversed range skips both loops.
        /// </summary>
        public static void SetInnerBorderColor(ExcelWorksheet worksheet, int startRow, int startCol, int endRow, int endCol)
        {
            for(int i = startRow; i <= endRow; i++)
            {
                for(int j = startCol; j <= endCol;  j++)
                {
                    // The last column is skipped so the block's right outline keeps its existing
                    // color.
                    if (j < endCol)
                    {
                        worksheet.Cells[i, j].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                        worksheet.Cells[i, j].Style.Border.Right.Color.SetColor(InnerBorderColor);
                    }
                    // The last row is skipped so the bottom outline keeps its existing color.
                    if (i < endRow)
                    {
                        worksheet.Cells[i, j].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                        worksheet.Cells[i, j].Style.Border.Bottom.Color.SetColor(InnerBorderColor);
                    }
                }
            }
        }

        /// <summary>
        /// Excel's percent format multiplies by 100, so a stored 0.25 shows as 25% and 0.254 rounds
        /// to 25%.
        /// </summary>
        public static void SetCellPercentFormat(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Numberformat.Format = "0%";
        }

        public static void SetCellPercentFormat(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Numberformat.Format = "0%";
        }

        /// <summary>
        /// The percent sign is a quoted literal, so the value is not scaled: 25 shows as 25%, but
        /// 0.25 shows as 0%. Use this when the data already holds whole percentages.
        /// </summary>
        public static void SetCellRoundedPercentFormat(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Numberformat.Format = @"0""%""";
        }

        public static void SetCellRoundedPercentFormat(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Numberformat.Format = @"0""%""";
        }

        /// <summary>
        /// Whole number with thousands grouping; 1234.5 is displayed as 1,235 while the cell keeps
        /// the exact value.
        /// </summary>
        public static void SetCellRoundedFormat(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Numberformat.Format = "#,##0";
        }

        public static void SetCellRoundedFormat(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Numberformat.Format = "#,##0";
        }

        /// <summary>
        /// Two decimals with grouping; 1234.567 displays as 1,234.57.
        /// </summary>
        public static void SetCellRoundedDecimalFormat(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Numberformat.Format = "#,##0.00";
        }

        public static void SetCellRoundedDecimalFormat(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Numberformat.Format = "#,##0.00";
        }

        /// <summary>
        /// Euro sign appended as a literal after a space; 1500.4 displays as 1,500 €, rounded to
        /// whole euros.
        /// </summary>
        public static void SetCellMoneyFormat(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Style.Numberformat.Format = "#,##0 \"€\"";
        }

        public static void SetCellMoneyFormat(ExcelWorksheet worksheet, int rowOff, int colOff, int rowOff2, int colOff2)
        {
            worksheet.Cells[rowOff, colOff, rowOff2, colOff2].Style.Numberformat.Format = "#,##0 \"€\"";
        }

        /// <summary>
        /// Styling an ExcelRange applies to each cell in it, so every cell gets all four edges, and
        /// edges shared by neighbours are set on both sides with the same style and color.
        /// </summary>
        private static void SetBorderColor(ExcelRange excelCell, ExcelBorderStyle thickness, Color color)
        {
            excelCell.Style.Border.Left.Style = thickness;
            excelCell.Style.Border.Left.Color.SetColor(color);
            excelCell.Style.Border.Right.Style = thickness;
            excelCell.Style.Border.Right.Color.SetColor(color);
            excelCell.Style.Border.Top.Style = thickness;
            excelCell.Style.Border.Top.Color.SetColor(color);
            excelCell.Style.Border.Bottom.Style = thickness;
            excelCell.Style.Border.Bottom.Color.SetColor(color);
        }
    }
}
