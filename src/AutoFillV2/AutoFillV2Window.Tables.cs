/*
 * Builds the WPF controls for the auto-fill window's settings and tables: a strictness slider row,
 * a row of action buttons, an editable percent table, a read-only comparison table and a
 * configurable matrix table. Each editable control writes straight into the row or cell object it
 * was built from. It then marks its table as edited through SetTableEdited and either recomputes
 * validation text while typing or calls RefreshUi for structural changes such as selection.
 * Select-all buttons and column Allow/Disable buttons work over the same row lists the tables were
 * built from, so they change the data shared with the rest of the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window : Window
    {
        /// <summary>
        /// Lays the label and slider out in two fixed columns, 110 and 170 wide, and reports
        /// whole-number strictness values from 0 to 10 through onChanged.
        /// </summary>
        private UIElement CreateStrictnessRow(int currentValue, Action<int> onChanged)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });

            var label = new TextBlock
            {
                Text = $"Strictness {currentValue}/10",
                VerticalAlignment = VerticalAlignment.Center
            };
            AddControl(grid, label, 0, 0);

            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 10,
                TickFrequency = 1,
                IsSnapToTickEnabled = true,
                Width = 160,
                Value = currentValue
            };
            // Each value change updates the label, marks the proposal dirty and calls onChanged.
            // RefreshUi runs only when the slider loses mouse capture or keyboard focus, not on
            // every step of a drag.
            slider.ValueChanged += (_, __) =>
            {
                // Snapping to ticks of 1 normally keeps Value whole, so rounding before the cast
                // only absorbs tiny floating-point drift; for example 6.9999 becomes 7 rather than
                // being truncated to 6.
                var rounded = (int)Math.Round(slider.Value);
                label.Text = $"Strictness {rounded}/10";
                // A new strictness makes a shown proposal stale.
                MarkProposalDirty();
                onChanged(rounded);
            };
            slider.LostMouseCapture += (_, __) => RefreshUi();
            slider.LostKeyboardFocus += (_, __) => RefreshUi();

            AddControl(grid, slider, 0, 1);
            return grid;
        }

        /// <summary>
        /// Children appear in a fixed order: the "1 : 1" button, the "X : Y" button, the optional
        /// inline content, then the extra buttons in the order given. Passing isVisible as false
        /// collapses the panel so it takes no layout space.
        /// </summary>
        private UIElement CreateActionButtonRow(
            Action equalizeAction,
            Action proportionalizeAction,
            bool isVisible,
            UIElement? inlineContent = null,
            params (string Label, Action Action)[] extraButtons)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2),
                Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed
            };

            var equalizeButton = new Button
            {
                Content = "1 : 1",
                Margin = new Thickness(5),
                Width = 70,
                Height = 35,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.DarkGray,
                Background = Brushes.Transparent,
                Foreground = Brushes.DarkGray,
                FontWeight = FontWeights.Bold
            };
            // Every button in this row runs its action first and refreshes the UI afterwards, so
            // the refresh sees the state the action left behind.
            equalizeButton.Click += (_, __) =>
            {
                equalizeAction();
                RefreshUi();
            };
            panel.Children.Add(equalizeButton);

            var proportionalizeButton = new Button
            {
                Content = "X : Y",
                Margin = new Thickness(5),
                Width = 70,
                Height = 35,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.DarkGray,
                Background = Brushes.Transparent,
                Foreground = Brushes.DarkGray,
                FontWeight = FontWeights.Bold
            };
            proportionalizeButton.Click += (_, __) =>
            {
                proportionalizeAction();
                RefreshUi();
            };
            panel.Children.Add(proportionalizeButton);

            if (inlineContent != null)
            {
                panel.Children.Add(inlineContent);
            }

            // Each iteration's lambda captures its own extraButton, so each button calls the
            // action it was created with.
            foreach (var extraButton in extraButtons)
            {
                var button = new Button
                {
                    Content = extraButton.Label,
                    Margin = new Thickness(5),
                    MinWidth = 80,
                    Height = 35,
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.DarkGray,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.DarkGray,
                    FontWeight = FontWeights.Bold
                };
                // Extra buttons use MinWidth instead of a fixed Width so that longer labels can
                // widen them.
                button.Click += (_, __) =>
                {
                    extraButton.Action();
                    RefreshUi();
                };
                panel.Children.Add(button);
            }

            return panel;
        }

        /// <summary>
        /// Columns are selection toggle, name (taking the remaining width), percentage text box and
        /// boundary direction. There is one 35-high row per data row, followed by an auto-height
        /// Total row.
        /// </summary>
        private UIElement CreatePercentTable(IList<AutoFillV2PercentRow> rows)
        {
            var grid = CreateTableGrid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

            // The table number is worked out once from the row list and captured by every handler
            // below, so all edits in this table are recorded against the same number.
            var tableNumber = GetPercentTableNumber(rows);
            // The header button shows as selected only for a non-empty list in which every row is
            // selected. A click selects all rows if any is unselected and otherwise clears all;
            // for example, with 2 of 3 selected it selects all 3. An empty list still marks the
            // table edited.
            AddCell(grid, 0, 0, CreateSelectAllButton(rows.Count > 0 && rows.All(row => row.IsSelected), () =>
            {
                var shouldSelect = rows.Any(row => !row.IsSelected);
                foreach (var row in rows)
                {
                    row.IsSelected = shouldSelect;
                }

                SetTableEdited(tableNumber, true);
                RefreshUi();
            }), TextAlignment.Center, isHeader: true);
            AddHeader(grid, 1, "Name");
            AddHeader(grid, 2, "%");
            AddHeader(grid, 3, "Boundary");

            var rowIndex = 1;
            foreach (var row in rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
                AddCell(grid, rowIndex, 0, CreateSelectionToggleButton(row.IsSelected, isSelected =>
                {
                    row.IsSelected = isSelected;
                    SetTableEdited(tableNumber, true);
                    RefreshUi();
                }), TextAlignment.Center);
                AddCell(grid, rowIndex, 1, CreateReadOnlyTextBlock(row.Name), TextAlignment.Left);

                // The text box is filled from row.Percentage, with 70 passed to
                // CreateNumericTextBox.
                var textBox = CreateNumericTextBox(row.Percentage, 70);
                // Every keystroke re-parses the text into row.Percentage, passing the current
                // value to ParseDecimal as well. It then updates the validation texts without
                // calling RefreshUi, so the table is not rebuilt while the user is typing.
                textBox.TextChanged += (_, __) =>
                {
                    row.Percentage = ParseDecimal(textBox.Text, row.Percentage);
                    SetTableEdited(tableNumber, true);
                    UpdateAllValidationTexts();
                };
                // On losing focus, the box is handed the model value formatted by FormatNumber.
                textBox.LostFocus += (_, __) => FinalizeNumericEdit(textBox, FormatNumber(row.Percentage));
                AddCell(grid, rowIndex, 2, textBox, TextAlignment.Right);

                // A boundary direction change is stored and marks the table edited, but it
                // triggers neither a refresh nor a validation update.
                AddCell(grid, rowIndex, 3, CreateDirectionComboBox(row.Direction, direction =>
                {
                    row.Direction = direction;
                    SetTableEdited(tableNumber, true);
                }), TextAlignment.Center);
                rowIndex++;
            }

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddSummaryCell(grid, rowIndex, 0, 2, "Total");
            // The total is the sum of all rows whether or not they are selected.
            // CreateNumericSummary receives a function, not a number.
            AddCell(grid, rowIndex, 2, CreateNumericSummary(() => rows.Sum(row => row.Percentage)), TextAlignment.Right);
            return grid;
        }

        /// <summary>
        /// Shows a read-only comparison with four columns: name, desired percentage, current value
        /// and proposed value. valueGetter supplies the current and proposed figures for each row.
        /// A proposed value is highlighted when it differs from the desired percentage by at least
        /// highlightThreshold; for example, with desired 30, proposed 27.5 and threshold 2, the
        /// difference of 2.5 gets highlighted, but with a threshold of 3 it does not.
        /// </summary>
        private UIElement CreateMirrorPercentTable(
            IList<AutoFillV2PercentRow> rows,
            Func<AutoFillV2PercentRow, (decimal Current, decimal Proposed, decimal Min, decimal Max)> valueGetter,
            decimal highlightThreshold)
        {
            var grid = CreateTableGrid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

            AddHeader(grid, 0, "Name");
            AddHeader(grid, 1, "Desired %");
            AddHeader(grid, 2, "Current");
            AddHeader(grid, 3, "Proposed");

            var rowIndex = 1;
            foreach (var row in rows)
            {
                // valueGetter is called once here for each row's cells and again for each row in
                // the footer sums.
                var values = valueGetter(row);
                var shouldHighlight = Math.Abs(row.Percentage - values.Proposed) >= highlightThreshold;
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
                AddCell(grid, rowIndex, 0, CreateReadOnlyTextBlock(row.Name), TextAlignment.Left);
                var desiredPercentTextBlock = CreateReadOnlyTextBlock(string.Empty);
                // Only the desired column is bound, one-way, to row.Percentage, with two decimals
                // in the current culture. It updates when the row reports a Percentage change,
                // while the current and proposed cells are fixed text set at build time.
                desiredPercentTextBlock.SetBinding(
                    TextBlock.TextProperty,
                    new Binding(nameof(AutoFillV2PercentRow.Percentage))
                    {
                        Source = row,
                        Mode = BindingMode.OneWay,
                        StringFormat = "{0:0.00}",
                        ConverterCulture = System.Globalization.CultureInfo.CurrentCulture
                    });
                AddCell(grid, rowIndex, 1, desiredPercentTextBlock, TextAlignment.Right);
                AddCell(grid, rowIndex, 2, CreateReadOnlyTextBlock(FormatNumber(values.Current)), TextAlignment.Right);
                AddCell(grid, rowIndex, 3, CreateReadOnlyTextBlock(FormatNumber(values.Proposed), shouldHighlight), TextAlignment.Right);
                rowIndex++;
            }

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The Total label occupies column 0 only, so each of the three totals lines up under
            // its own column.
            AddSummaryCell(grid, rowIndex, 0, 1, "Total");
            // The footer totals are plain text calculated once when the grid is built, so the
            // desired total does not follow later binding updates.
            AddCell(grid, rowIndex, 1, CreateReadOnlyTextBlock(FormatNumber(rows.Sum(row => row.Percentage)), highlight: false, bold: true), TextAlignment.Right);
            AddCell(grid, rowIndex, 2, CreateReadOnlyTextBlock(FormatNumber(rows.Sum(row => valueGetter(row).Current)), highlight: false, bold: true), TextAlignment.Right);
            AddCell(grid, rowIndex, 3, CreateReadOnlyTextBlock(FormatNumber(rows.Sum(row => valueGetter(row).Proposed)), highlight: false, bold: true), TextAlignment.Right);
            return grid;
        }

        /// <summary>
        /// Column layout is select toggle, name, then an optional target-percentage column, an
        /// optional boundary column, one 70-wide column per entry in columns, and an optional
        /// row-total column. colIndex ends up at the first data column: 4 with both options, 3 with
        /// only one, 2 with neither.
        /// </summary>
        private UIElement CreateMatrixTable(
            IList<AutoFillV2MatrixRow> rows,
            IList<string> columns,
            bool useStoredRowNames,
            bool showBoundary,
            bool doubleHeader = false,
            bool showRowTarget = false,
            bool showRowTotalColumn = false,
            bool showFooterTotals = true)
        {
            var grid = CreateTableGrid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (showRowTarget)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            }

            if (showBoundary)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            }

            // This relies on CreateTableGrid already supplying the header row at index 0;
            // doubleHeader only makes it taller, at 64.
            if (doubleHeader)
            {
                grid.RowDefinitions[0].Height = new GridLength(64);
            }

            foreach (var _ in columns)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            }

            if (showRowTotalColumn)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            }

            // The matrix is recorded as table 6 when row targets are shown and as table 5
            // otherwise.
            var tableNumber = showRowTarget ? 6 : 5;
            // This uses the same select-all rule as the percent table: select every row if any is
            // unselected, otherwise clear all of them.
            AddCell(grid, 0, 0, CreateSelectAllButton(rows.Count > 0 && rows.All(row => row.IsSelected), () =>
            {
                SetTableEdited(tableNumber, true);
                var shouldSelect = rows.Any(row => !row.IsSelected);
                foreach (var row in rows)
                {
                    row.IsSelected = shouldSelect;
                }

                RefreshUi();
            }), TextAlignment.Center, isHeader: true);
            // useStoredRowNames changes only the header text; the row labels always come from
            // row.Name.
            AddHeader(grid, 1, useStoredRowNames ? "Interval" : "Channel");
            var colIndex = 2;
            if (showRowTarget)
            {
                AddHeader(grid, colIndex, "%");
                colIndex++;
            }

            if (showBoundary)
            {
                AddHeader(grid, colIndex, "Boundary");
                colIndex++;
            }

            for (var i = 0; i < columns.Count; i++)
            {
                AddHeader(grid, colIndex + i, columns[i]);
            }

            if (showRowTotalColumn)
            {
                AddHeader(grid, colIndex + columns.Count, "Total");
            }

            var rowIndex = 1;
            foreach (var row in rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
                AddCell(grid, rowIndex, 0, CreateSelectionToggleButton(row.IsSelected, isSelected =>
                {
                    row.IsSelected = isSelected;
                    SetTableEdited(tableNumber, true);
                    RefreshUi();
                }), TextAlignment.Center);
                AddCell(grid, rowIndex, 1, CreateReadOnlyTextBlock(row.Name), TextAlignment.Left);
                // The row target text box follows the same parse-on-keystroke and finalize-on-blur
                // pattern as the percentage cells, and it always sits in column 2.
                if (showRowTarget)
                {
                    var rowTargetBox = CreateNumericTextBox(row.TargetPercentage, 70);
                    rowTargetBox.TextChanged += (_, __) =>
                    {
                        row.TargetPercentage = ParseDecimal(rowTargetBox.Text, row.TargetPercentage);
                        SetTableEdited(tableNumber, true);
                        UpdateAllValidationTexts();
                    };
                    rowTargetBox.LostFocus += (_, __) => FinalizeNumericEdit(rowTargetBox, FormatNumber(row.TargetPercentage));
                    AddCell(grid, rowIndex, 2, rowTargetBox, TextAlignment.Right);
                }

                if (showBoundary)
                {
                    // The boundary column moves right by one when a target column sits before it.
                    var boundaryColumn = showRowTarget ? 3 : 2;
                    AddCell(grid, rowIndex, boundaryColumn, CreateDirectionComboBox(row.Direction, direction =>
                    {
                        row.Direction = direction;
                        SetTableEdited(tableNumber, true);
                    }), TextAlignment.Center);
                }

                // Cells are placed by position, so the order of each row's Cells must match the
                // order of columns for the values to appear under the right headers.
                for (var i = 0; i < row.Cells.Count; i++)
                {
                    var cell = row.Cells[i];
                    var textBox = CreateNumericTextBox(cell.Percentage, 55);
                    // Disabled cells stay visible but cannot be edited, and the Gainsboro
                    // background marks them.
                    textBox.IsEnabled = !cell.IsDisabled;
                    if (cell.IsDisabled)
                    {
                        textBox.Background = Brushes.Gainsboro;
                    }
                    textBox.TextChanged += (_, __) =>
                    {
                        cell.Percentage = ParseDecimal(textBox.Text, cell.Percentage);
                        SetTableEdited(tableNumber, true);
                        UpdateAllValidationTexts();
                    };
                    textBox.LostFocus += (_, __) => FinalizeNumericEdit(textBox, FormatNumber(cell.Percentage));
                    AddCell(grid, rowIndex, i + colIndex, textBox, TextAlignment.Right);
                }

                if (showRowTotalColumn)
                {
                    // The row total adds only enabled cells. The summary also receives a condition
                    // that is true while the row is unselected.
                    AddCell(grid, rowIndex, colIndex + columns.Count, CreateNumericSummary(() => row.Cells.Where(cell => !cell.IsDisabled).Sum(cell => cell.Percentage), () => !row.IsSelected), TextAlignment.Right);
                }

                rowIndex++;
            }

            // The footer layout depends on the mode. With row targets, "Total" spans columns 0 and
            // 1, the target sum goes in column 2, and the row-total column shows a fixed "100.00".
            // Without row targets, the label spans every column before the data, and the sum of
            // all enabled cells in all rows sits under the first data column.
            if (showFooterTotals)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
                if (showRowTarget)
                {
                    AddSummaryCell(grid, rowIndex, 0, 2, "Total");
                    AddCell(grid, rowIndex, 2, CreateNumericSummary(() => rows.Sum(row => row.TargetPercentage), () => rows.Any(row => !row.IsSelected)), TextAlignment.Right);
                    if (showRowTotalColumn)
                    {
                        AddCell(grid, rowIndex, colIndex + columns.Count, CreateReadOnlyTextBlock("100.00", bold: true), TextAlignment.Right);
                    }
                }
                else
                {
                    AddSummaryCell(grid, rowIndex, 0, colIndex, "Total");
                    AddCell(grid, rowIndex, colIndex, CreateNumericSummary(() => rows.SelectMany(row => row.Cells).Where(cell => !cell.IsDisabled).Sum(cell => cell.Percentage)), TextAlignment.Right);
                }

                // Per-column Allow/Disable buttons appear only in the row-target mode, in the
                // footer beneath each data column.
                if (showRowTarget)
                {
                    for (var i = 0; i < columns.Count; i++)
                    {
                        var columnKey = rows.SelectMany(row => row.Cells).FirstOrDefault(cell => string.Equals(cell.ColumnKey, columns[i], StringComparison.Ordinal))?.ColumnKey ?? columns[i];
                        // A column counts as disabled only if every cell with that key is
                        // disabled, compared ordinally so case matters. A column with no matching
                        // cells also counts as disabled, because All on an empty sequence is true,
                        // so its button reads "Allow".
                        var isDisabled = rows.SelectMany(row => row.Cells).Where(cell => string.Equals(cell.ColumnKey, columnKey, StringComparison.Ordinal)).All(cell => cell.IsDisabled);
                        var toggleButton = new Button
                        {
                            Content = isDisabled ? "Allow" : "Disable",
                            Margin = new Thickness(2),
                            Padding = new Thickness(4, 1, 4, 1),
                            Height = 24,
                            MinWidth = 52,
                            Background = Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            FontWeight = FontWeights.SemiBold
                        };
                        // A click sets every matching cell to the opposite of the state captured
                        // at build time and zeroes each cell it disables. For example, with 2 of 3
                        // cells disabled the button reads "Disable", and a click disables and
                        // zeroes all 3. Rows without the key are skipped.
                        toggleButton.Click += (_, __) =>
                        {
                            foreach (var matrixRow in rows)
                            {
                                var cell = matrixRow.Cells.FirstOrDefault(matrixCell => string.Equals(matrixCell.ColumnKey, columnKey, StringComparison.Ordinal));
                                if (cell == null)
                                {
                                    continue;
                                }

                                // Re-allowing a cell leaves its Percentage as it is, which is 0 if
                                // this button disabled it earlier.
                                cell.IsDisabled = !isDisabled;
                                if (cell.IsDisabled)
                                {
                                    cell.Percentage = 0m;
                                }
                            }

                            RefreshUi();
                        };
                        AddCell(grid, rowIndex, colIndex + i, toggleButton, TextAlignment.Center);
                    }
                }
            }

            return grid;
        }

    }
}
