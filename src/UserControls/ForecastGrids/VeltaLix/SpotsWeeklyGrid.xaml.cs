/*
 * Shows per-period campaign figures for a list of spots in a WPF data grid framed by hand-built
 * header panels, and can copy the same layout into an Excel worksheet. ConstructGrid lays out the
 * target, goal and spot row headers and the week or month column headers. AssignDataValues then
 * sums daily spot figures from the channel with chid -1 into those periods, and BindDataValues
 * turns them into rows for the metric chosen in cbGoal. Rows come in blocks of the spots plus a
 * Total row, with a value block and a share block for each target group, and clicking a header
 * selects the matching rows or column. PopulateWorksheet reads the grid's current columns and
 * rows, so it reflects whatever was last bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CampaignEditor.Helpers;
using Database.DTOs.ChannelDTO;
using Database.DTOs.SpotDTO;
using Database.DTOs.TargetDTO;
using Database.Entities;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Border = System.Windows.Controls.Border;
using Color = System.Drawing.Color;

namespace CampaignEditor.UserControls.ForecastGrids.VeltaLix;

public partial class SpotsWeeklyGrid : UserControl
{
    /// <summary>
    /// Key of one grid column: Year plus Ordinal, where Ordinal is the month number in monthly mode
    /// and the TimeFormat.GetWeekOfYear week in weekly mode. TransformData builds the same key for
    /// each day, so both sides must use the same year and week rule.
    /// </summary>
    private sealed class PeriodBucket
    {
        public int Year { get; init; }
        public int Ordinal { get; init; }
        public string Label { get; init; } = string.Empty;
    }

    private enum TimePeriod
    {
        Weekly,
        Monthly
    }

    /// <summary>
    /// Inclusive campaign range; BuildPeriodBuckets walks it and the Excel note prints it.
    /// </summary>
    public DateTime startDate;
    public DateTime endDate;

    /// <summary>
    /// Ordered columns for the current period mode; bucket i is data column i, and the column after
    /// the last bucket is Total.
    /// </summary>
    private List<PeriodBucket> _periodBuckets = new();
    private List<TargetDTO> _targets;
    private List<SpotDTO> _spots;
    /// <summary>
    /// Raw input is kept so that a change of cbPeriod can regroup it without new data from the
    /// caller.
    /// </summary>
    private Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> _rawData;
    private bool _useDelta;

    /// <summary>
    /// Bound as the DataGrid's ItemsSource and refilled in place with ReplaceRange, so the binding
    /// is set only once per grid structure.
    /// </summary>
    private ObservableRangeCollection<WeeklyGridRow> _values = new();
    private WeeklyGridsData? weeklyGridsData;
    /// <summary>
    /// Metric passed to GetRows; it changes only through cbGoal and holds the enum's default until
    /// then.
    /// </summary>
    private WeeklyGridsData.Metric metric;

    public SpotsWeeklyGrid()
    {
        InitializeComponent();
        ReportGridStyleHelper.ApplyStandardDataGridStyle(dgGrid, compactMode: false);
    }

    /// <summary>
    /// _spots must be set before ResetGridStructure, because header cells capture their row ranges
    /// from GetSpotsPerGroup when they are created. With _spots still null, each group would span
    /// only one row. This clears any bound data, so AssignDataValues and BindDataValues have to
    /// follow.
    /// </summary>
    public void ConstructGrid(
        DateTime startDate,
        DateTime endDate,
        List<TargetDTO> targets,
        List<SpotDTO> spots)
    {
        _targets = targets;
        _spots = spots;

        this.startDate = startDate;
        this.endDate = endDate;

        ResetGridStructure();
        AddTargetHeaders();
        AddSpotHeaders();
        RebuildPeriodHeaders();
    }

    /// <summary>
    /// Primary and Buying Target headers are always present, each with a value and a share goal
    /// header, so target indexes 0 and 1 map to the first two row blocks.
    /// </summary>
    private void ResetGridStructure()
    {
        ugHeaderTargets.Children.Clear();
        ugHeaderGoals.Children.Clear();
        ugHeaderSpots.Children.Clear();
        ugHeaderWeeks.Children.Clear();

        dgGrid.Columns.Clear();
        dgGrid.ItemsSource = null;

        _values.Clear();
        weeklyGridsData = null;

        ugHeaderTargets.Children.Add(
            CreateTargetHeaderCell(
                "Primary Target",
                0,
                borderThickness: new Thickness(1),
                padding: new Thickness(4, 0, 4, 0)));

        ugHeaderTargets.Children.Add(
            CreateTargetHeaderCell(
                "Buying Target",
                1,
                borderThickness: new Thickness(1)));

        // Goal headers start as GRP; ChangeHeaderValues renames them when another metric is
        // picked.
        AddValueHeaders("GRP");

        AddValueHeaders("GRP");
    }

    /// <summary>
    /// Tag carries the same text as the TextBlock, and SetHeaderCellText keeps the two in step.
    /// </summary>
    private static Border CreateHeaderCell(
        string text,
        bool bold = false,
        Thickness? borderThickness = null,
        Thickness? padding = null)
    {
        var border = new Border
        {
            Background = ReportGridStyleHelper.HeaderBackgroundBrush,
            BorderBrush = Brushes.Black,
            BorderThickness = borderThickness ?? new Thickness(1),
            MinHeight = 22,
            Tag = text
        };

        var content = new TextBlock
        {
            Text = text,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.Black,
            Padding = padding ?? new Thickness(4, 0, 4, 0)
        };

        border.Child = content;
        return border;
    }

    /// <summary>
    /// Adds a third and a fourth target block when more than one or more than two targets are
    /// given. Each block brings its own value and share goal headers, so for one to three targets
    /// there are targets + 1 blocks.
    /// </summary>
    private void AddTargetHeaders()
    {
        if (_targets.Count() > 1)
        {
            var header = CreateTargetHeaderCell("Secondary Target",
                ugHeaderTargets.Children.Count,
                borderThickness: new Thickness(1));

            ugHeaderTargets.Children.Add(header);

            AddValueHeaders("GRP");
        }

        if (_targets.Count() > 2)
        {
            var header = CreateTargetHeaderCell(
                "Tertiary Target",
                ugHeaderTargets.Children.Count,
                borderThickness: new Thickness(1));

            header.HorizontalAlignment = HorizontalAlignment.Stretch;
            header.VerticalAlignment = VerticalAlignment.Stretch;

            ugHeaderTargets.Children.Add(header);

            AddValueHeaders("GRP");
        }
    }

    /// <summary>
    /// Goal headers alternate between value and share; ChangeHeaderValues relies on this even/odd
    /// order when relabelling.
    /// </summary>
    private void AddValueHeaders(string valuename)
    {
        int headerIndex = ugHeaderGoals.Children.Count;

        var valueCell = CreateGoalHeaderCell(valuename, headerIndex);
        var shareCell = CreateGoalHeaderCell($"{valuename} Share", headerIndex + 1);

        ugHeaderGoals.Children.Add(valueCell);
        ugHeaderGoals.Children.Add(shareCell);
    }

    /// <summary>
    /// One spot list plus Total is added per goal header, (targets + 1) * 2 groups in all; for
    /// example, two targets give six groups.
    /// </summary>
    private void AddSpotHeaders()
    {
        var totalHeaders = (_targets.Count() + 1) * 2;

        for (int group = 0; group < totalHeaders; group++)
        {
            AddDistinctSpots();
        }
    }

    private void AddDistinctSpots()
    {
        foreach (var item in _spots)
        {
            var cell = CreateHeaderCell(item.spotname.Trim());
            MakeRowHeaderSelectable(cell, ugHeaderSpots.Children.Count);
            ugHeaderSpots.Children.Add(cell);
        }

        var totalCell = CreateHeaderCell("Total");
        MakeRowHeaderSelectable(totalCell, ugHeaderSpots.Children.Count);
        ugHeaderSpots.Children.Add(totalCell);
    }

    private void RebuildPeriodHeaders()
    {
        _periodBuckets = BuildPeriodBuckets();

        ugHeaderWeeks.Children.Clear();
        // One column per bucket plus Total.
        ugHeaderWeeks.Columns = Math.Max(1, _periodBuckets.Count + 1);

        foreach (var bucket in _periodBuckets)
        {
            var cell = CreateHeaderCell(
                bucket.Label,
                bold: true,
                borderThickness: new Thickness(1));

            // The count read before Add equals this cell's position, which is the DataGrid column
            // bound to Values at that index. The local is declared inside the loop, so each click
            // handler keeps its own value.
            int columnIndex = ugHeaderWeeks.Children.Count;
            cell.IsHitTestVisible = true;
            cell.Focusable = false;
            cell.Cursor = System.Windows.Input.Cursors.Hand;
            cell.PreviewMouseLeftButtonDown += (_, e) =>
            {
                ReportGridStyleHelper.SelectColumn(dgGrid, columnIndex);
                e.Handled = true;
            };

            ugHeaderWeeks.Children.Add(cell);
        }

        var totalHeader = CreateHeaderCell(
            "Total",
            bold: true,
            borderThickness: new Thickness(1));

        int totalColumnIndex = ugHeaderWeeks.Children.Count;
        totalHeader.IsHitTestVisible = true;
        totalHeader.Focusable = false;
        totalHeader.Cursor = System.Windows.Input.Cursors.Hand;
        totalHeader.PreviewMouseLeftButtonDown += (_, e) =>
        {
            ReportGridStyleHelper.SelectColumn(dgGrid, totalColumnIndex);
            e.Handled = true;
        };

        ugHeaderWeeks.Children.Add(totalHeader);
    }

    /// <summary>
    /// rowIndex is the running count of spot cells, which equals the DataGrid row the cell sits
    /// beside.
    /// </summary>
    private void MakeRowHeaderSelectable(Border border, int rowIndex)
    {
        border.IsHitTestVisible = true;
        border.Focusable = false;
        border.Cursor = System.Windows.Input.Cursors.Hand;

        border.PreviewMouseLeftButtonDown += (_, e) =>
        {
            ReportGridStyleHelper.SelectRow(dgGrid, rowIndex);
            e.Handled = true;
        };
    }

    /// <summary>
    /// Goal header k covers spotsPerGroup rows starting at k * spotsPerGroup. With three spots
    /// (four rows per group), header 3 selects rows 12 to 15.
    /// </summary>
    private Border CreateGoalHeaderCell(string text, int headerIndex)
    {
        var cell = CreateHeaderCell(text);

        int spotsPerGroup = GetSpotsPerGroup();
        int startRow = headerIndex * spotsPerGroup;
        MakeRowGroupSelectable(cell, Enumerable.Range(startRow, spotsPerGroup));

        return cell;
    }

    /// <summary>
    /// A target spans its value and share blocks, twice the rows of a goal header. With three
    /// spots, target 1 selects rows 8 to 15.
    /// </summary>
    private Border CreateTargetHeaderCell(
        string text,
        int targetIndex,
        Thickness? borderThickness = null,
        Thickness? padding = null)
    {
        var cell = CreateHeaderCell(
            text,
            bold: true,
            borderThickness: borderThickness,
            padding: padding);

        int spotsPerGroup = GetSpotsPerGroup();
        int startRow = targetIndex * spotsPerGroup * 2;
        int rowCount = spotsPerGroup * 2;

        MakeRowGroupSelectable(cell, Enumerable.Range(startRow, rowCount));
        return cell;
    }

    private void MakeRowGroupSelectable(Border border, IEnumerable<int> rowIndexes)
    {
        // The range is materialised once, so every click reuses the same list.
        var indexes = rowIndexes.ToList();

        border.IsHitTestVisible = true;
        border.Focusable = false;
        border.Cursor = System.Windows.Input.Cursors.Hand;

        border.PreviewMouseLeftButtonDown += (_, e) =>
        {
            ReportGridStyleHelper.SelectRows(dgGrid, indexes);
            e.Handled = true;
        };
    }

    private int GetSpotsPerGroup()
    {
        // Spots plus the Total row; this is 1 when no spots are set.
        return (_spots?.Count ?? 0) + 1;
    }

    private List<PeriodBucket> BuildPeriodBuckets()
    {
        var result = new List<PeriodBucket>();

        // Monthly mode gives one bucket per calendar month touched by the range; for example, 15
        // Jan to 2 Mar gives Jan, Feb and Mar.
        if (GetSelectedPeriod() == TimePeriod.Monthly)
        {
            var monthCursor = new DateTime(startDate.Year, startDate.Month, 1);
            var lastMonth = new DateTime(endDate.Year, endDate.Month, 1);

            while (monthCursor <= lastMonth)
            {
                result.Add(new PeriodBucket
                {
                    Year = monthCursor.Year,
                    Ordinal = monthCursor.Month,
                    Label = monthCursor.ToString("MMM yy")
                });

                monthCursor = monthCursor.AddMonths(1);
            }
        }
        else
        {
            // Weekly mode walks every day in date order and keeps the first occurrence of each
            // (calendar year, week) pair. Days of one week that fall in different calendar years
            // therefore produce separate buckets.
            var cursor = startDate.Date;
            var seen = new HashSet<(int Year, int Week)>();

            while (cursor <= endDate.Date)
            {
                var week = TimeFormat.GetWeekOfYear(cursor);
                var key = (cursor.Year, week);

                if (seen.Add(key))
                {
                    result.Add(new PeriodBucket
                    {
                        Year = cursor.Year,
                        Ordinal = week,
                        Label = $"Week {week}"
                    });
                }

                cursor = cursor.AddDays(1);
            }
        }

        return result;
    }

    private TimePeriod GetSelectedPeriod()
    {
        // Any index other than 1, including no selection, means weekly.
        return cbPeriod.SelectedIndex == 1
            ? TimePeriod.Monthly
            : TimePeriod.Weekly;
    }

    // =========================
    // Data binding
    // =========================

    public void AssignDataValues(
        Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data,
        bool useDelta = false)
    {
        _rawData = data;
        _useDelta = useDelta;
        TransformData(data, useDelta);
    }

    private void TransformData(
        Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data,
        bool useDelta = false)
    {
        // Buckets are rebuilt first so that they follow the current cbPeriod and match the
        // grouping keys built below.
        RebuildPeriodHeaders();

        var groupedSpots = new Dictionary<(int Year, int Ordinal, SpotDTO Spot), SpotGoals>();

        // Only the entry whose channel chid is -1 is read; First throws InvalidOperationException
        // if the data has none.
        var channelTotals = data.First(kv => kv.Key.chid == -1);

        // Every day entry except the last one, in the dictionary's enumeration order, is summed.
        foreach (var daily in channelTotals.Value.SkipLast(1))
        {
            var date = daily.Key;
            var dailySpots = daily.Value;

            var dateTime = date.ToDateTime(TimeOnly.MinValue);

            int year = dateTime.Year;
            int periodOrdinal = GetSelectedPeriod() == TimePeriod.Monthly
                ? dateTime.Month
                : TimeFormat.GetWeekOfYear(dateTime);

            foreach (var (spot, goals) in dailySpots)
            {
                // Days that share year, period ordinal and spot are added with SpotGoals' +
                // operator; the first one is stored as it is.
                var key = (year, periodOrdinal, spot);

                if (!groupedSpots.TryGetValue(key, out var existing))
                {
                    groupedSpots[key] = goals;
                }
                else
                {
                    groupedSpots[key] = existing + goals;
                }
            }
        }

        var finalSpotsGroup = new List<List<SpotGoals>>();

        // Builds one list per spot in _spots order, with one entry per bucket. Spots are matched
        // by SpotDTO dictionary-key equality, and a bucket without data gets an empty SpotGoals.
        // Days that fall in no bucket are dropped.
        foreach (var spot in _spots)
        {
            var weeklySpots = new List<SpotGoals>();

            foreach (var bucket in _periodBuckets)
            {
                var key = (bucket.Year, bucket.Ordinal, spot);

                weeklySpots.Add(
                    groupedSpots.TryGetValue(key, out var goals)
                        ? goals
                        : new SpotGoals());
            }

            finalSpotsGroup.Add(weeklySpots);
        }

        // targets + 1 is the number of target blocks, matching the header layout.
        weeklyGridsData = new WeeklyGridsData(
            _targets.Count() + 1,
            finalSpotsGroup,
            useDelta);
    }

    public void BindDataValues()
    {
        if (weeklyGridsData == null)
            return;

        _values.ReplaceRange(weeklyGridsData.GetRows(metric));

        RebuildDataGridColumns();

        // ResetGridStructure nulls ItemsSource, so the first bind after ConstructGrid reattaches
        // the same collection; later binds only refill it.
        if (dgGrid.ItemsSource == null)
            dgGrid.ItemsSource = _values;
    }

    private void RebuildDataGridColumns()
    {
        dgGrid.Columns.Clear();

        // Columns past the last bucket are titled Total. Each column binds by index into the row's
        // Values array.
        for (int i = 0; i < weeklyGridsData!.ColNum; i++)
        {
            var header = i < _periodBuckets.Count
                ? _periodBuckets[i].Label
                : "Total";

            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding($"Values[{i}]"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 10,
                ElementStyle = new Style(typeof(TextBlock))
                {
                    Setters =
                    {
                        new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                        new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
                    }
                }
            };

            dgGrid.Columns.Add(column);
        }
    }

    /// <summary>
    /// Even positions get the plain name and odd positions the share name, following
    /// AddValueHeaders' order. A metric outside the four cases leaves the name empty.
    /// </summary>
    private void ChangeHeaderValues(WeeklyGridsData.Metric metric)
    {
        var metricName = "";
        this.metric = metric;

        switch (metric)
        {
            case WeeklyGridsData.Metric.GRP: metricName = "GRP"; break;
            case WeeklyGridsData.Metric.EqGRP: metricName = "EqGRP"; break;
            case WeeklyGridsData.Metric.Budget: metricName = "Budget"; break;
            case WeeklyGridsData.Metric.Insertations: metricName = "INS"; break;
        }

        var index = 0;
        foreach (var border in ugHeaderGoals.Children.OfType<Border>())
        {
            SetHeaderCellText(border, index % 2 == 0
                ? metricName
                : $"{metricName} Share");

            index++;
        }
    }

    private static void SetHeaderCellText(Border border, string text)
    {
        border.Tag = text;

        if (border.Child is TextBlock textBlock)
        {
            textBlock.Text = text;
        }
    }

    private void cbGoal_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (weeklyGridsData != null)
        {
            // SelectedIndex is cast directly, so the combo box item order must match the Metric
            // enum order.
            ChangeHeaderValues((WeeklyGridsData.Metric)cbGoal.SelectedIndex);
            BindDataValues();
        }
    }

    private void dgGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Marking the event handled stops the DataGrid from consuming the wheel. The nearest
        // ScrollViewer above this control scrolls instead at 0.4 of the delta; one notch of 120
        // moves it up 48 units.
        e.Handled = true;

        var scrollViewer = VisualTreeTraversalHelper.FindVisualParent<ScrollViewer>(this);
        if (scrollViewer != null)
        {
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta * 0.4);
        }
    }

    // =========================
    // Excel Export
    // =========================

    public void PopulateWorksheet(
        ExcelWorksheet worksheet,
        int rowOff = 1,
        int colOff = 1,
        bool showAllDecimals = false)
    {
        // Three left columns hold target, goal and spot names, so data starts at colOff + 3, one
        // row below the period headers. Export reads dgGrid.Columns and _values, so BindDataValues
        // must have run first.
        AddHeaders(worksheet, rowOff, colOff);
        AddData(worksheet, rowOff + 1, colOff + 3);

        for (int i = 1; i <= worksheet.Dimension.End.Column; i++)
        {
            worksheet.Column(i).AutoFit();
        }

        var periodType = GetSelectedPeriod() == TimePeriod.Monthly ? "month" : "week";
        var infoText =
            $"Displayed data grouped by {periodType} " +
            $"for the campaign period {startDate:dd.MM.yyyy} – {endDate:dd.MM.yyyy} (inclusive).";

        // One blank row is left after the data. With rowOff 1 and 16 rows, the data fills rows 2
        // to 17 and the note goes on row 19.
        int infoRow = rowOff + 1 + _values.Count + 1;
        int firstDataColumn = colOff + 3;
        int lastDataColumn = firstDataColumn + dgGrid.Columns.Count - 1;

        var infoRange = worksheet.Cells[infoRow, colOff, infoRow, lastDataColumn];
        infoRange.Merge = true;
        infoRange.Value = infoText;
        infoRange.Style.Font.Size = 11;
        infoRange.Style.Font.Italic = true;
        infoRange.Style.Font.Color.SetColor(Color.FromArgb(80, 80, 80));
        infoRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
        infoRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        infoRange.Style.WrapText = true;

        worksheet.Row(infoRow).Height = 30;
    }

    private void AddHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        AddTopHeaders(worksheet, rowOff, colOff + 3);
        AddLeftHeaders(worksheet, rowOff + 1, colOff);
    }

    private void AddTopHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        int off = 0;

        // columns generated from _periodBuckets
        foreach (var col in dgGrid.Columns)
        {
            worksheet.Cells[rowOff, colOff + off++].Value = col.Header;
        }
    }

    private void AddLeftHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        AddTargetHeaders(worksheet, rowOff, colOff);
        AddGoalHeaders(worksheet, rowOff, colOff + 1);
        AddSpotHeaders(worksheet, rowOff, colOff + 2);
    }

    private void AddTargetHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        // Each target block covers value plus share rows, (spots + 1) * 2. lastRowOffset is one
        // less, so the merge includes both ends; three spots give rows r to r+7.
        int lastRowOffset = (_spots.Count + 1) * 2 - 1;

        worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Merge = true;
        worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Value = "Primary Target";

        rowOff += lastRowOffset + 1;

        worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Merge = true;
        worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Value = "Buying Target";

        // Secondary and tertiary headers follow the same count rule as the headers on screen.
        if (_targets.Count > 1)
        {
            rowOff += lastRowOffset + 1;

            worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Value = "Secondary Target";
        }

        if (_targets.Count > 2)
        {
            rowOff += lastRowOffset + 1;

            worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff, rowOff + lastRowOffset, colOff].Value = "Tertiary Target";
        }
    }

    private void AddGoalHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        string type = "";
        int offSpots;
        // Labels follow cbGoal's index; an index outside 0 to 3 leaves them empty.
        switch (cbGoal.SelectedIndex)
        {
            case 0:
                type = "GRP";
                break;
            case 1:
                type = "EqGRP";
                break;
            case 2:
                type = "Budget";
                break;
            case 3:
                type = "INS";
                break;
        }

        offSpots = _spots.Count;

        for (int i = 0; i < _targets.Count + 1; i++)
        {
            // Each merge covers offSpots + 1 rows, the spots and their Total row.
            worksheet.Cells[rowOff, colOff, rowOff + offSpots, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff, rowOff + offSpots, colOff].Value = type;

            rowOff += offSpots + 1;

            worksheet.Cells[rowOff, colOff, rowOff + offSpots, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff, rowOff + offSpots, colOff].Value = type + " Share";

            rowOff += offSpots + 1;
        }
    }

    private void AddSpotHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        // Repeats the spot names and Total once per goal block, matching the headers on screen.
        for (int i = 0; i < (_targets.Count + 1) * 2; i++)
        {
            for (int j = 0; j < _spots.Count(); j++)
            {
                worksheet.Cells[rowOff++, colOff].Value = _spots[j].spotname.Trim();
            }

            worksheet.Cells[rowOff++, colOff].Value = "Total";
        }
    }

    private void AddData(ExcelWorksheet worksheet, int rowOff, int colOff)
    {
        // Rows switch between value and share every len rows, starting with values, which matches
        // the goal header order.
        int len = _spots.Count() + 1;
        bool isValueRow = true;

        for (int i = 0; i < _values.Count; i++)
        {
            if (i > 0 && i % len == 0)
                isValueRow = !isValueRow;

            for (int j = 0; j < _values[i].Values.Length; j++)
            {
                var cell = worksheet.Cells[rowOff, colOff + j];

                // Share strings lose their last character before parsing and are divided by 100
                // for the percent format; "40%" becomes 0.4 and shows as 40%. Parsing uses the
                // current culture, and text that fails to parse is written unchanged.
                if (decimal.TryParse(
                        isValueRow ? _values[i].Values[j] : _values[i].Values[j][..^1],
                        out decimal parsedValue))
                {
                    cell.Value = isValueRow ? parsedValue : parsedValue / 100m;
                }
                else
                {
                    cell.Value = _values[i].Values[j];
                }
            }

            worksheet.Cells[rowOff, colOff, rowOff, colOff + _values[i].Values.Length].Style.Numberformat.Format =
                isValueRow ? "#,##0.00" : "0%";

            ++rowOff;
        }
    }

    private void cbPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored until ConstructGrid has set targets and spots.
        if (_targets == null || _spots == null)
            return;

        // Headers are rebuilt even without data. When data exists, TransformData rebuilds them
        // again and regroups the stored raw data.
        RebuildPeriodHeaders();

        if (_rawData != null)
        {
            TransformData(_rawData, _useDelta);
            BindDataValues();
        }
    }
}
