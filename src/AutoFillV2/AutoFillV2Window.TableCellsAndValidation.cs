/*
 * Builds the WPF grids, cells and numeric input boxes used by the auto-fill window's percentage
 * tables, and refreshes its validation messages and highlight rules. CreateMirrorMatrixTable lays
 * out a two-row header, then one row of current/proposed pairs per matrix row, with values looked
 * up by row and column key, then an optional totals row. Any proposed value that differs from its
 * target by at least a threshold is shown in red. AddCell and AddSummaryCell wrap content in
 * bordered cells placed by grid row and column. Numeric text boxes move Tab focus across the
 * visible editable boxes under gridTables. After an edit, FinalizeNumericEdit reformats the text
 * and reruns the validation and comparison refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    /// <summary>
    /// The column layout is: a star-width name column, an optional 70-wide desired-% column, two
    /// 64-wide columns (Cur and Prop) per entry in columns, and two 70-wide total columns. For
    /// example, three columns without the % column give column0 = 1, data in columns 1–6 and
    /// totalColumn = 7. Rows 0 and 1 hold headers, and data starts at row 2.
    /// </summary>
    private UIElement CreateMirrorMatrixTable(
        IList<AutoFillV2MatrixRow> rows,
        IList<string> columns,
        Dictionary<string, (decimal Current, decimal Proposed)> values,
        bool useStoredRowNames,
        bool showDesiredPercentColumn = false,
        bool showSpotColumnTotals = true,
        decimal highlightThreshold = 5m,
        bool useIntervalSpotKeys = false)
    {
        var grid = CreateTableGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // CreateTableGrid already added row 0 at height 35. It is shrunk to 32 here, and a second
        // 32-high header row is added for the Cur/Prop labels.
        grid.RowDefinitions[0].Height = new GridLength(32);
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        if (showDesiredPercentColumn)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        foreach (var column in columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

        // Acts on the last child of the grid, so it must be called right after each header cell is
        // added. It lifts the 35-pixel MinHeight set by CreateCellBorder so the cell fits the
        // 32-pixel header rows.
        void NormalizeCompactHeaderCell(Grid headerGrid)
        {
            if (headerGrid.Children[^1] is not Border border)
                return;
            border.MinHeight = 0;
            border.Padding = new Thickness(6, 1, 6, 1);
        }

        AddSummaryCell(grid, 0, 0, 1, useStoredRowNames ? "Interval" : "Channel");
        NormalizeCompactHeaderCell(grid);
        // Children[^1] is the label cell just added. Spanning both header rows makes it sit beside
        // the column titles and the Cur/Prop labels.
        Grid.SetRowSpan(grid.Children[^1], 2);
        // First data column: the Cur/Prop pairs start after the name column and, when shown, the
        // desired-% column.
        var column0 = showDesiredPercentColumn ? 2 : 1;
        if (showDesiredPercentColumn)
        {
            AddSummaryCell(grid, 0, 1, 1, "%");
            NormalizeCompactHeaderCell(grid);
            Grid.SetRowSpan(grid.Children[^1], 2);
        }
        for (var i = 0; i < columns.Count; i++)
        {
            // Each column title spans its Cur/Prop pair, so the title sits at column0 + 2i and
            // covers two columns.
            AddSummaryCell(grid, 0, column0 + i * 2, 2, columns[i]);
            NormalizeCompactHeaderCell(grid);
            AddCell(grid, 1, column0 + i * 2, CreateReadOnlyTextBlock("Cur", bold: true), TextAlignment.Center, isHeader: true);
            NormalizeCompactHeaderCell(grid);
            AddCell(grid, 1, column0 + i * 2 + 1, CreateReadOnlyTextBlock("Prop", bold: true), TextAlignment.Center, isHeader: true);
            NormalizeCompactHeaderCell(grid);
        }
        var totalColumn = column0 + columns.Count * 2;
        AddSummaryCell(grid, 0, totalColumn, 2, "Total");
        NormalizeCompactHeaderCell(grid);
        AddCell(grid, 1, totalColumn, CreateReadOnlyTextBlock("Cur", bold: true), TextAlignment.Center, isHeader: true);
        NormalizeCompactHeaderCell(grid);
        AddCell(grid, 1, totalColumn + 1, CreateReadOnlyTextBlock("Prop", bold: true), TextAlignment.Center, isHeader: true);
        NormalizeCompactHeaderCell(grid);

        var rowIndex = 2;
        foreach (var row in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            AddCell(grid, rowIndex, 0, CreateReadOnlyTextBlock(row.Name), TextAlignment.Left, isHeader: false);
            if (showDesiredPercentColumn)
                AddCell(grid, rowIndex, 1, CreateReadOnlyTextBlock(FormatNumber(row.TargetPercentage), bold: true), TextAlignment.Right);
            decimal currentTotal = 0;
            decimal actualTotal = 0;
            // Cell i is placed under header i, so the order of row.Cells must match the order of
            // columns.
            for (var i = 0; i < row.Cells.Count; i++)
            {
                // Interval-spot tables key on ColumnKey[0] instead of the whole ColumnKey, so both
                // the key format and the lookup differ between the two modes.
                var storageKey = useIntervalSpotKeys
                    ? MakeIntervalSpotKey(row.Key, row.Cells[i].ColumnKey[0])
                    : MakeMatrixKey(row.Key, row.Cells[i].ColumnKey);
                // A missing key yields the default tuple (0, 0): the cell shows zero and adds
                // nothing to the row totals.
                var value = values.GetValueOrDefault(storageKey);
                // Highlight when proposed strays from the cell's target by at least the threshold.
                // For example, target 20 and threshold 5: proposed 26 (gap 6) is red, proposed 24
                // (gap 4) is not.
                var highlight = Math.Abs(row.Cells[i].Percentage - value.Proposed) >= highlightThreshold;
                currentTotal += value.Current;
                actualTotal += value.Proposed;
                AddCell(grid, rowIndex, column0 + i * 2, CreateReadOnlyTextBlock(FormatNumber(value.Current)), TextAlignment.Right);
                AddCell(grid, rowIndex, column0 + i * 2 + 1, CreateReadOnlyTextBlock(FormatNumber(value.Proposed), highlight), TextAlignment.Right);
            }
            // With the % column shown, the row's proposed total is checked against
            // TargetPercentage; otherwise it is checked against RowPercentage.
            var totalProposedHighlight = Math.Abs((showDesiredPercentColumn ? row.TargetPercentage : row.RowPercentage) - actualTotal) >= highlightThreshold;
            AddCell(grid, rowIndex, totalColumn, CreateReadOnlyTextBlock(FormatNumber(currentTotal), bold: true), TextAlignment.Right);
            AddCell(grid, rowIndex, totalColumn + 1, CreateReadOnlyTextBlock(FormatNumber(actualTotal), totalProposedHighlight, true), TextAlignment.Right);
            rowIndex++;
        }

        // The totals row is added only when at least one of the two flags is set. Without it,
        // rowIndex simply ends after the last data row.
        if (showDesiredPercentColumn || showSpotColumnTotals)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            AddSummaryCell(grid, rowIndex, 0, 1, "Total");
            if (showDesiredPercentColumn)
            {
                // The sum of the row targets is red-flagged whenever IsNear reports it is not
                // close to 100.
                AddCell(grid, rowIndex, 1, CreateReadOnlyTextBlock(FormatNumber(rows.Sum(row => row.TargetPercentage)), !IsNear(rows.Sum(row => row.TargetPercentage), 100m), true), TextAlignment.Right);
            }
            if (showSpotColumnTotals)
            {
                decimal totalAllCurrent = 0;
                decimal totalAllActual = 0;
                for (var i = 0; i < columns.Count; i++)
                {
                    decimal columnCurrent = 0;
                    decimal columnActual = 0;
                    foreach (var row in rows)
                    {
                        // Column totals read row.Cells[i] for every row, so every row needs at
                        // least columns.Count cells, or indexing throws.
                        var storageKey = useIntervalSpotKeys
                            ? MakeIntervalSpotKey(row.Key, row.Cells[i].ColumnKey[0])
                            : MakeMatrixKey(row.Key, row.Cells[i].ColumnKey);
                        var value = values.GetValueOrDefault(storageKey);
                        columnCurrent += value.Current;
                        columnActual += value.Proposed;
                    }
                    totalAllCurrent += columnCurrent;
                    totalAllActual += columnActual;
                    // A column's proposed sum is compared with the sum of that column's cell
                    // targets across all rows, using the same threshold as the individual cells.
                    var highlight = Math.Abs(rows.Sum(row => row.Cells[i].Percentage) - columnActual) >= highlightThreshold;
                    AddCell(grid, rowIndex, column0 + i * 2, CreateReadOnlyTextBlock(FormatNumber(columnCurrent), bold: true), TextAlignment.Right);
                    AddCell(grid, rowIndex, column0 + i * 2 + 1, CreateReadOnlyTextBlock(FormatNumber(columnActual), highlight, true), TextAlignment.Right);
                }
                AddCell(grid, rowIndex, totalColumn, CreateReadOnlyTextBlock(FormatNumber(totalAllCurrent), bold: true), TextAlignment.Right);
                // The grand proposed total is compared with the summed TargetPercentage or summed
                // RowPercentage, following the same choice as the per-row totals.
                var desiredTotal = showDesiredPercentColumn ? rows.Sum(row => row.TargetPercentage) : rows.Sum(row => row.RowPercentage);
                AddCell(grid, rowIndex, totalColumn + 1, CreateReadOnlyTextBlock(FormatNumber(totalAllActual), Math.Abs(desiredTotal - totalAllActual) >= highlightThreshold, true), TextAlignment.Right);
            }
        }
        return grid;
    }

    /// <summary>
    /// KeyboardNavigationMode.Continue lets Tab leave the grid and reach the controls after it. Row
    /// 0 is created here at the default 35-pixel height.
    /// </summary>
    private static Grid CreateTableGrid()
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 6) };
        KeyboardNavigation.SetTabNavigation(grid, KeyboardNavigationMode.Continue);
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
        return grid;
    }

    /// <summary>
    /// Identifies a table by the collection its first row belongs to; an empty list returns 0.
    /// Checks run in this order, so a row in several collections gets the first match. The numbers
    /// match the keys used in GetHighlightStrictnessForTable.
    /// </summary>
    private int GetPercentTableNumber(IList<AutoFillV2PercentRow> rows)
    {
        if (rows.Count > 0 && _groupRows.Contains(rows[0]))
            return 2;
        if (rows.Count > 0 && _dayPartRows.Contains(rows[0]))
            return 4;
        if (rows.Count > 0 && _weekdayRows.Contains(rows[0]))
            return 7;
        if (rows.Count > 0 && _channelRows.Contains(rows[0]))
            return 3;
        return 0;
    }

    /// <summary>
    /// Alignment is applied only when the element is a TextBlock; other elements, such as text
    /// boxes, keep their own alignment.
    /// </summary>
    private void AddCell(Grid grid, int row, int column, UIElement element, TextAlignment alignment = TextAlignment.Right, bool isHeader = false)
    {
        var border = CreateCellBorder(isHeader);
        if (element is TextBlock textBlock)
        {
            textBlock.TextAlignment = alignment;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
        }

        border.Child = element;
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Header-styled cell with semi-bold, centred, wrapping text; columnSpan lets one title cover
    /// several columns.
    /// </summary>
    private void AddSummaryCell(Grid grid, int row, int column, int columnSpan, string text)
    {
        var border = CreateCellBorder(isHeader: true);
        border.Child = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        Grid.SetColumnSpan(border, columnSpan);
        grid.Children.Add(border);
    }

    /// <summary>
    /// MinHeight 35 matches the default data row height. Header cells are told apart from data
    /// cells only by their Gainsboro background.
    /// </summary>
    private static Border CreateCellBorder(bool isHeader)
    {
        return new Border
        {
            BorderBrush = Brushes.Silver,
            BorderThickness = new Thickness(0.5),
            Background = isHeader ? Brushes.Gainsboro : Brushes.White,
            Padding = new Thickness(6, 2, 6, 2),
            MinHeight = 35,
            VerticalAlignment = VerticalAlignment.Stretch
        };
    }

    /// <summary>
    /// Whole-number boxes format without decimals. Text is fully selected whenever the box gains
    /// focus, so typing replaces the old value.
    /// </summary>
    private TextBox CreateNumericTextBox(decimal value, double width, bool wholeNumber = false)
    {
        var textBox = new TextBox
        {
            Text = wholeNumber ? FormatWholeNumber(value) : FormatNumber(value),
            Width = width,
            Height = 24,
            Margin = new Thickness(0),
            Padding = new Thickness(4, 0, 4, 0),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsTab = false
        };
        textBox.GotKeyboardFocus += (_, __) => textBox.SelectAll();
        // Handling the mouse-down stops the click from placing a caret, which would clear the
        // selection. Focus and select-all are done here instead.
        textBox.PreviewMouseLeftButtonDown += (_, eventArgs) =>
        {
            eventArgs.Handled = true;
            textBox.Focus();
            textBox.SelectAll();
        };
        // Tab moves through every editable box in the tables, not only within one grid. Ctrl or
        // Alt combinations keep default behaviour. The list is rebuilt on each press, so boxes
        // hidden or disabled since the last press are skipped. At either end of the list the key
        // is left unhandled, so normal Tab navigation takes focus out of the tables.
        textBox.PreviewKeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != System.Windows.Input.Key.Tab)
                return;
            var modifiers = System.Windows.Input.Keyboard.Modifiers;
            if ((modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt)) != 0)
                return;
            var editableTextBoxes = GetEditableTextBoxes(gridTables).ToList();
            var currentIndex = editableTextBoxes.IndexOf(textBox);
            if (currentIndex < 0)
                return;
            // Shift+Tab steps back one box; plain Tab steps forward.
            var step = (modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? -1 : 1;
            var nextIndex = currentIndex + step;
            if (nextIndex < 0 || nextIndex >= editableTextBoxes.Count)
                return;
            eventArgs.Handled = true;
            var nextTextBox = editableTextBoxes[nextIndex];
            nextTextBox.Focus();
            nextTextBox.SelectAll();
            nextTextBox.BringIntoView();
        };
        return textBox;
    }

    /// <summary>
    /// Depth-first walk that yields text boxes in visual order. Any invisible or disabled element
    /// stops the walk for its whole subtree. A TextBox is never descended into. Grid children are
    /// ordered by row and then column, ignoring spans; the stable sort keeps insertion order for
    /// ties. Other containers follow visual-tree child order.
    /// </summary>
    private static IEnumerable<TextBox> GetEditableTextBoxes(DependencyObject parent)
    {
        if (parent is UIElement element)
        {
            if (!element.IsVisible)
                yield break;
            if (!element.IsEnabled)
                yield break;
        }
        if (parent is TextBox textBox)
        {
            if (!textBox.IsReadOnly && textBox.Focusable && textBox.IsTabStop)
                yield return textBox;
            yield break;
        }
        var children = parent is Grid grid
            ? grid.Children.Cast<UIElement>().OrderBy(child => Grid.GetRow(child)).ThenBy(child => Grid.GetColumn(child)).Cast<DependencyObject>()
            : Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent)).Select(index => VisualTreeHelper.GetChild(parent, index));
        foreach (var child in children)
        {
            foreach (var descendant in GetEditableTextBoxes(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// A highlighted value is red and semi-bold. A bold-only value is semi-bold but black.
    /// </summary>
    private static TextBlock CreateReadOnlyTextBlock(string text, bool highlight = false, bool bold = false) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = highlight ? Brushes.Red : Brushes.Black,
        FontWeight = highlight || bold ? FontWeights.SemiBold : FontWeights.Normal
    };

    /// <summary>
    /// Maps table numbers to their strictness fields. Any unmapped number, including the 0 returned
    /// for unrecognised tables, falls back to strictness 5.
    /// </summary>
    private int GetHighlightStrictnessForTable(int tableNumber) => tableNumber switch
    {
        2 => _groupStrictness,
        3 => _channelStrictness,
        4 => _dayPartStrictness,
        5 => _channelDayPartStrictness,
        6 => _intervalSpotStrictness,
        7 => _dayStrictness,
        _ => 5
    };

    /// <summary>
    /// Converts the tolerance fraction into percentage points. For example, a tolerance of 0.05
    /// gives a threshold of 5, which matches the percentage values compared in the tables.
    /// </summary>
    private decimal GetHighlightThresholdForTable(int tableNumber) =>
        GetTolerance(GetHighlightStrictnessForTable(tableNumber)) * 100m;

    /// <summary>
    /// The goal uses the strictest setting across all six tables, meaning the largest of the six
    /// strictness values.
    /// </summary>
    private int GetGoalStrictness() =>
        Math.Max(
            Math.Max(_groupStrictness, _channelStrictness),
            Math.Max(
                _dayStrictness,
                Math.Max(_dayPartStrictness, Math.Max(_channelDayPartStrictness, _intervalSpotStrictness))));

    private decimal GetGoalTolerance() => GetTolerance(GetGoalStrictness());

    /// <summary>
    /// A desired value of zero or below means any positive total breaks the boundary. Minimum fails
    /// below the target and Maximum fails above it. Flexible, or any other direction, is never a
    /// boundary violation here.
    /// </summary>
    private bool IsGoalBoundaryViolated(decimal actualTotal)
    {
        if (_desiredValue <= 0)
            return actualTotal > 0;
        return _goalDirection switch
        {
            AutoFillV2ConstraintDirection.Minimum => actualTotal < _desiredValue,
            AutoFillV2ConstraintDirection.Maximum => actualTotal > _desiredValue,
            _ => false
        };
    }

    /// <summary>
    /// Boundary violations always highlight. For Flexible goals with a positive target, the percent
    /// difference must strictly exceed the goal tolerance, scaled to percentage points.
    /// </summary>
    private bool ShouldHighlightGoal(decimal actualTotal)
    {
        if (IsGoalBoundaryViolated(actualTotal))
            return true;
        if (_desiredValue <= 0)
            return false;
        return _goalDirection == AutoFillV2ConstraintDirection.Flexible
            && PercentDifference(_desiredValue, actualTotal) > GetGoalTolerance() * 100m;
    }

    private static TextBlock CreateGroupLabel(string text)
        => CreateGroupLabel(text, new Thickness(0, 6, 0, 2));

    /// <summary>
    /// Empty or whitespace text collapses the label and drops its margin, so the label takes up no
    /// space.
    /// </summary>
    private static TextBlock CreateGroupLabel(string text, Thickness margin)
    {
        var hasText = !string.IsNullOrWhiteSpace(text);
        return new TextBlock
        {
            Text = text,
            Margin = hasText ? margin : new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Visibility = hasText ? Visibility.Visible : Visibility.Collapsed
        };
    }

    /// <summary>
    /// Index 0 means Minimum (≥), index 1 means Flexible (≈) and index 2 means Maximum (≤); any
    /// other direction starts on ≈. The handler is attached after SelectedIndex is set, so
    /// onChanged does not fire during construction. A cleared selection (index −1) reports
    /// Flexible.
    /// </summary>
    private ComboBox CreateDirectionComboBox(AutoFillV2ConstraintDirection currentDirection, Action<AutoFillV2ConstraintDirection> onChanged)
    {
        var combo = new ComboBox
        {
            Width = 52,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            ItemsSource = new[] { "≥", "≈", "≤" },
            SelectedIndex = currentDirection switch
            {
                AutoFillV2ConstraintDirection.Minimum => 0,
                AutoFillV2ConstraintDirection.Maximum => 2,
                _ => 1
            }
        };
        combo.SelectionChanged += (_, __) => onChanged(combo.SelectedIndex switch
        {
            0 => AutoFillV2ConstraintDirection.Minimum,
            2 => AutoFillV2ConstraintDirection.Maximum,
            _ => AutoFillV2ConstraintDirection.Flexible
        });
        return combo;
    }

    private TextBlock CreateValidationText() => new()
    {
        Margin = new Thickness(0, 6, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Numeric summaries are refreshed first, then each table's block. A table whose percentages
    /// are switched off shows its Disabled message instead of a sum check.
    /// </summary>
    private void UpdateAllValidationTexts()
    {
        foreach (var update in _numericSummaryUpdates)
            update();
        UpdateValidationText(_groupsValidationBlock, _useGroupPercentages
            ? TableValidationText.Groups(_groupRows.Sum(row => row.Percentage))
            : TableValidationText.Disabled("Channel groups"));
        // Channel rows are grouped by key and name. Each group's block is found by GroupKey, with
        // null mapped to an empty string, and groups without a block are skipped. A null group
        // name is shown as "Group".
        foreach (var groupRows in _channelRows.GroupBy(row => (row.GroupKey, row.GroupName)))
        {
            if (_channelValidationBlocks.TryGetValue(groupRows.Key.GroupKey ?? string.Empty, out var block))
                UpdateValidationText(block, _useChannelPercentages
                    ? TableValidationText.ChannelGroup(groupRows.Key.GroupName ?? "Group", groupRows.Sum(row => row.Percentage))
                    : TableValidationText.Disabled(groupRows.Key.GroupName ?? "Group"));
        }
        UpdateValidationText(_daysValidationBlock, _useDayPercentages
            ? GetWeekdayValidationMessage()
            : TableValidationText.Disabled("Days"));
        UpdateValidationText(_dayPartsValidationBlock, _useDayPartPercentages
            ? TableValidationText.DayParts(_dayPartRows.Sum(row => row.Percentage))
            : TableValidationText.Disabled("Day parts"));
        // The errors are joined one per line. When there are none, the text is empty and
        // UpdateValidationText collapses the block.
        UpdateValidationText(_channelDayPartValidationBlock, _useChannelDayPartPercentages
            ? string.Join(Environment.NewLine, GetChannelDayPartValidationErrors())
            : TableValidationText.Disabled("Day part per channels"));
        UpdateValidationText(_intervalValidationBlock, _useIntervalSpotPercentages
            ? string.Join(Environment.NewLine, GetIntervalSpotValidationErrors())
            : TableValidationText.Disabled("Time interval and spots"));
    }

    /// <summary>
    /// Only rows whose RowPercentage is not near 100 produce a message.
    /// </summary>
    private IEnumerable<string> GetChannelDayPartValidationErrors() => _channelDayPartRows
        .Where(row => !IsNear(row.RowPercentage, 100m))
        .Select(row => TableValidationText.ChannelDayPartRow(row.Name, row.RowPercentage));

    /// <summary>
    /// An off-100 total of row targets is reported first. After it come per-row messages, but rows
    /// with a zero target are left out even when their RowPercentage is off.
    /// </summary>
    private IEnumerable<string> GetIntervalSpotValidationErrors()
    {
        var messages = new List<string>();
        var totalPercent = _intervalSpotRows.Sum(row => row.TargetPercentage);
        if (!IsNear(totalPercent, 100m))
            messages.Add(TableValidationText.IntervalSpot(totalPercent));
        messages.AddRange(_intervalSpotRows
            .Where(row => row.TargetPercentage != 0 && !IsNear(row.RowPercentage, 100m))
            .Select(row => TableValidationText.IntervalSpotRow(row.Name, row.RowPercentage)));
        return messages;
    }

    /// <summary>
    /// A null block is ignored. Blank text hides the block. Text containing "not adding up",
    /// ignoring case, turns dark red; any other text is dim gray.
    /// </summary>
    private static void UpdateValidationText(TextBlock? block, string text)
    {
        if (block == null)
            return;
        block.Text = text;
        block.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        block.Foreground = text.Contains("not adding up", StringComparison.OrdinalIgnoreCase)
            ? Brushes.DarkRed
            : Brushes.DimGray;
    }

    /// <summary>
    /// Table numbers are 1-based indexes into TableBrushes; out-of-range numbers get DefaultBrush.
    /// </summary>
    private static Brush GetTableBrush(int tableNumber)
        => tableNumber >= 1 && tableNumber <= TableBrushes.Length ? TableBrushes[tableNumber - 1] : DefaultBrush;

    /// <summary>
    /// Outside the dimmed array's range, DefaultBrush is scaled to 30% of its colour, so every
    /// table still gets a dimmed brush.
    /// </summary>
    private static Brush GetDimmedTableBrush(int tableNumber)
        => tableNumber >= 1 && tableNumber <= TableBrushesDimmed.Length ? TableBrushesDimmed[tableNumber - 1] : DimBrush(DefaultBrush, 0.30);

    /// <summary>
    /// Freezing makes the brush unmodifiable, so shared static instances can be reused by any
    /// element.
    /// </summary>
    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Each RGB channel is multiplied and truncated; for example, 200 at factor 0.30 becomes 60.
    /// Color.FromRgb gives full opacity whatever the source alpha.
    /// </summary>
    private static SolidColorBrush DimBrush(SolidColorBrush brush, double factor)
    {
        var source = brush.Color;
        var dimmed = new SolidColorBrush(Color.FromRgb(
            (byte)(source.R * factor),
            (byte)(source.G * factor),
            (byte)(source.B * factor)));
        dimmed.Freeze();
        return dimmed;
    }

    /// <summary>
    /// Any edit invalidates the current proposal: the accepted result is cleared, the proposed
    /// stats are reset, and Accept stays disabled until a new proposal exists.
    /// </summary>
    private void MarkProposalDirty()
    {
        _proposalDirty = true;
        AcceptedProposal = null;
        _proposedStats = new AutoFillV2Stats();
        btnAccept.IsEnabled = false;
    }

    /// <summary>
    /// Text is rewritten only when it differs from the formatted value. Validation texts are
    /// refreshed before the comparison panels so both reflect the edited value.
    /// </summary>
    private void FinalizeNumericEdit(TextBox textBox, string formattedValue)
    {
        if (textBox.Text != formattedValue)
            textBox.Text = formattedValue;
        UpdateAllValidationTexts();
        RefreshComparisonPanels();
    }
}
