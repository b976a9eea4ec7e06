/*
 * Styles the report DataGrids and builds their cell-based selections. ApplyStandardDataGridStyle
 * makes a grid read-only, with extended per-cell selection. SelectRow, SelectRows and SelectColumn
 * fill SelectedCells with row-and-column pairs, and EnableColumnSelection sends header clicks to
 * SelectColumn. Both brushes are created once, frozen and shared by every grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CampaignEditor.Helpers
{
    /// <summary>
    /// The look and the cell selection shared by the report grids. Rows, row groups and columns
    /// are selected as cells, so a selection can be copied as a block.
    /// </summary>
    public static class ReportGridStyleHelper
    {
        // The same goldenrod as the headers of the Excel export.
        public static readonly Brush HeaderBackgroundBrush = CreateFrozenBrush(Color.FromRgb(0xDA, 0xA5, 0x20));
        private static readonly Brush AlternatingRowBrush = CreateFrozenBrush(Color.FromRgb(0xF5, 0xF5, 0xF0));

        /// <summary>
        /// compactMode lowers the font from 12 to 11 and the header padding from 4 to 2.
        /// </summary>
        public static void ApplyStandardDataGridStyle(DataGrid grid, bool compactMode = false)
        {
            grid.IsReadOnly = true;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            grid.CanUserResizeRows = false;
            // Extended with Cell lets the user drag or Ctrl-click blocks of cells. It also matches
            // the cell-by-cell selections that the Select methods build.
            grid.SelectionMode = DataGridSelectionMode.Extended;
            grid.SelectionUnit = DataGridSelectionUnit.Cell;
            grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
            grid.HorizontalGridLinesBrush = Brushes.LightGray;
            grid.VerticalGridLinesBrush = Brushes.LightGray;
            grid.AlternatingRowBackground = AlternatingRowBrush;
            grid.FontSize = compactMode ? 11 : 12;

            // A new Style is built on each call and assigned to ColumnHeaderStyle, replacing any
            // header style the grid had.
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, HeaderBackgroundBrush));
            headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Black));
            headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, compactMode ? new Thickness(2) : new Thickness(4)));
            grid.ColumnHeaderStyle = headerStyle;
        }

        /// <summary>
        /// A click on a column header selects that column's cells instead of sorting.
        /// </summary>
        public static void EnableColumnSelection(DataGrid grid)
        {
            // Each call adds another handler, so call it once per grid.
            grid.Sorting += (sender, e) =>
            {
                // Marking the event handled stops the built-in sort, so the rows keep their bound
                // order.
                e.Handled = true;
                SelectColumn(grid, grid.Columns.IndexOf(e.Column));
            };
        }

        public static void SelectRow(DataGrid grid, int rowIndex)
        {
            SelectRows(grid, new[] { rowIndex });
        }

        public static void SelectRows(DataGrid grid, IEnumerable<int> rowIndexes)
        {
            // The selection is cleared first, so the given rows replace it; an empty list leaves
            // nothing selected.
            grid.SelectedCells.Clear();
            foreach (var rowIndex in rowIndexes)
            {
                // Out-of-range indexes are skipped: rows 0 and 5 on a three-row grid select only
                // row 0.
                if (rowIndex < 0 || rowIndex >= grid.Items.Count)
                    continue;

                foreach (var column in grid.Columns.Where(c => c.Visibility == Visibility.Visible))
                    grid.SelectedCells.Add(new DataGridCellInfo(grid.Items[rowIndex], column));
            }
        }

        public static void SelectColumn(DataGrid grid, int columnIndex)
        {
            grid.SelectedCells.Clear();
            // An invalid index, such as -1 when IndexOf finds no column, leaves the selection
            // empty.
            if (columnIndex < 0 || columnIndex >= grid.Columns.Count)
                return;

            foreach (var item in grid.Items)
                grid.SelectedCells.Add(new DataGridCellInfo(item, grid.Columns[columnIndex]));
        }

        /// <summary>
        /// A frozen brush is read-only, so one static instance can serve every grid and any thread.
        /// </summary>
        private static Brush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
