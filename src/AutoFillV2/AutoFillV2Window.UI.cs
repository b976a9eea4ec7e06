/*
 * Builds the auto-fill window's seven pairs of editor and comparison cards, and seeds two
 * percentage matrices from current statistics. The two Initialize methods read BuildCurrentStats
 * for the metric chosen for their table. They fill one row per channel or per interval, take each
 * cell's share from current values or fall back to a default, then normalize each row to a total
 * of 100. RefreshUi clears the cached validation blocks and reassigns every left and right content
 * presenter. The editor cards hand new validation blocks back through out parameters and
 * dictionaries before UpdateAllValidationTexts runs. Goal and dispersion controls write window
 * fields and mark a shown proposal dirty, and the advanced-filter controls rebuild the scoped
 * terms.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Database.DTOs.SpotDTO;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window
{
    /// <summary>
    /// Rebuilds the channel-by-day-part matrix: one row per channel and one cell per day part, in
    /// _dayPartRows order. A channel's cells show its current split across day parts when any of
    /// its day parts has a positive current value. Otherwise every cell of that row takes the day
    /// part's own percentage, so a row never mixes the two sources.
    /// </summary>
    private void InitializeChannelDayPartRows()
    {
        _channelDayPartRows.Clear();
        // Snapshot taken once because the day parts are enumerated twice for every channel, once
        // in Any and once in the cell loop.
        var dayPartRows = _dayPartRows.ToList();
        // Current values are computed with the metric chosen for table 5, so changing that table's
        // metric changes the seeded shares.
        var stats = BuildCurrentStats(GetTableMetric(5));
        var currentChannelDayPartValues = stats.ChannelDayPartValues;

        foreach (var channelRow in _channelRows)
        {
            var matrixRow = new AutoFillV2MatrixRow
            {
                Key = channelRow.Key,
                Name = channelRow.Name,
                GroupKey = channelRow.GroupKey,
                GroupName = channelRow.GroupName,
                Direction = AutoFillV2ConstraintDirection.Flexible,
            };

            var channelValue = stats.ChannelValues.GetValueOrDefault(channelRow.Key);
            // A channel whose cells are all zero or missing counts as having no data and falls
            // back to the day-part defaults as a whole.
            var hasChannelDayPartValues = dayPartRows.Any(dayPartRow =>
                currentChannelDayPartValues.GetValueOrDefault(MakeMatrixKey(channelRow.Key, dayPartRow.Key)) > 0m);

            foreach (var dayPartRow in dayPartRows)
            {
                var cellKey = MakeMatrixKey(channelRow.Key, dayPartRow.Key);
                var currentValue = currentChannelDayPartValues.GetValueOrDefault(cellKey);
                // The share is taken of the channel's total, not of the day-part sum. For example,
                // a channel value of 200 and a cell value of 50 give 25. A channel value of zero
                // or less gives 0 instead of dividing by zero.
                var currentPercentage = channelValue <= 0m ? 0m : currentValue / channelValue * 100m;

                matrixRow.Cells.Add(new AutoFillV2MatrixCell
                {
                    ColumnKey = dayPartRow.Key,
                    ColumnName = dayPartRow.Name,
                    Percentage = hasChannelDayPartValues ? currentPercentage : dayPartRow.Percentage,
                });
            }

            // The cells are normalized to 100 because the shares need not add up to 100, for
            // example when the channel total and the day-part values come from different sums.
            NormalizeMatrixRow(matrixRow, proportional: true, totalTarget: 100m);
            _channelDayPartRows.Add(matrixRow);
        }
    }

    /// <summary>
    /// Rebuilds the interval-by-spot matrix for the current _intervalMode: one row per interval and
    /// one cell per spot in scope. Each row's target is the interval's current share, or an equal
    /// share when that share is zero. The cells split the interval by spot value, or split it
    /// equally when no spot in the interval has a value.
    /// </summary>
    private void InitializeIntervalSpotRows()
    {
        _intervalSpotRows.Clear();
        // Labels are rebuilt together with the rows so every row key has a label.
        _intervalLabels.Clear();

        var intervals = BuildIntervalGroups(_intervalMode);
        var stats = BuildCurrentStats(GetTableMetric(6));
        var spotValues = stats.IntervalSpotValues;
        var intervalValues = stats.IntervalValues;
        var currentIntervalPercentages = GetPercentages(intervalValues);

        // With 4 intervals each fallback target is 25, and with 5 spots each fallback cell is 20.
        // Empty collections give 0 rather than dividing by zero.
        var equalIntervalPercentage = intervals.Count == 0 ? 0m : 100m / intervals.Count;
        var equalSpotPercentage = _scopeSpots.Count == 0 ? 0m : 100m / _scopeSpots.Count;

        foreach (var interval in intervals)
        {
            var row = new AutoFillV2MatrixRow
            {
                Key = interval.Key,
                Name = interval.Value,
                Direction = AutoFillV2ConstraintDirection.Flexible,
                TargetPercentage = currentIntervalPercentages.GetValueOrDefault(interval.Key) > 0m
                    ? currentIntervalPercentages.GetValueOrDefault(interval.Key)
                    : equalIntervalPercentage,
            };

            _intervalLabels[interval.Key] = interval.Value;
            var intervalHasSpotValues = false;

            // First pass only decides whether the interval has any positive spot value. The cell
            // percentages below depend on that answer for the whole row.
            foreach (var spot in _scopeSpots)
            {
                // The stats key is built from the first character of the spot code, while the
                // cell's column key is the full code. An empty spotcode would throw here.
                var cellKey = MakeIntervalSpotKey(interval.Key, spot.spotcode[0]);
                if (spotValues.TryGetValue(cellKey, out var spotValue) && spotValue > 0m)
                {
                    intervalHasSpotValues = true;
                }
            }

            var intervalValue = intervalValues.GetValueOrDefault(interval.Key);
            foreach (var spot in _scopeSpots)
            {
                var cellKey = MakeIntervalSpotKey(interval.Key, spot.spotcode[0]);
                row.Cells.Add(new AutoFillV2MatrixCell
                {
                    ColumnKey = spot.spotcode,
                    ColumnName = spot.spotcode,
                    Percentage = intervalHasSpotValues
                        ? intervalValue <= 0m
                            ? 0m
                            : spotValues.GetValueOrDefault(cellKey) / intervalValue * 100m
                        : equalSpotPercentage,
                    IsDisabled = false,
                });
            }

            NormalizeMatrixRow(row, proportional: true, totalTarget: 100m);
            _intervalSpotRows.Add(row);
        }

        // Row targets mix current shares with the equal fallback, so their sum can differ from
        // 100. For example, current shares 60, 40 and 0 over three intervals give targets 60, 40
        // and 33.33. They are normalized together only after every row exists.
        NormalizeIntervalRowTargets(_intervalSpotRows);
    }

    /// <summary>
    /// Maps each interval key to its label, from editable scoped terms only. DistinctBy keeps the
    /// first label seen for a key, so ToDictionary never meets a duplicate key. Entries are sorted
    /// by key.
    /// </summary>
    private Dictionary<string, string> BuildIntervalGroups(AutoFillV2IntervalMode intervalMode)
    {
        return _scopedTerms
            .Where(term => term.IsEditable)
            .Select(term => new
            {
                Key = GetIntervalKey(term.Date, intervalMode),
                Label = GetIntervalLabel(term.Date, intervalMode)
            })
            .DistinctBy(x => x.Key)
            .OrderBy(x => x.Key)
            .ToDictionary(x => x.Key, x => x.Label);
    }

    /// <summary>
    /// With no channel selected the title shows no counts. Otherwise it adds the number of places
    /// the fill could use, plus the date summary when there is one.
    /// </summary>
    private void UpdateScopeText()
    {
        if (_selectedChannels.Count == 0)
        {
            tbScope.Text = "Auto fill";
            return;
        }

        var overwriteExisting = chkOverwrite.IsChecked == true;
        // A place counts when its term is editable and either has no existing spot codes or
        // overwrite is checked. For example, 10 editable terms, 4 of them already filled, give 6
        // without overwrite and 10 with it.
        var availablePlacesAmount = _scopedTerms.Count(term => term.IsEditable && (overwriteExisting || string.IsNullOrWhiteSpace(term.ExistingSpotcodes)));
        var editableDatesSummary = BuildEditableDatesSummary();
        tbScope.Text = string.IsNullOrWhiteSpace(editableDatesSummary)
            ? $"Auto fill | Available places: {availablePlacesAmount}"
            : $"Auto fill | Available places: {availablePlacesAmount} | {editableDatesSummary}";
    }

    /// <summary>
    /// Summarizes the distinct editable dates as one date, a continuous range, or a count with
    /// first and last date. Returns an empty string when no term is editable.
    /// </summary>
    private string BuildEditableDatesSummary()
    {
        var dates = _scopedTerms
            .Where(term => term.IsEditable)
            .Select(term => term.Date)
            .Distinct()
            .OrderBy(date => date)
            .ToList();

        if (dates.Count == 0)
        {
            return string.Empty;
        }

        var firstDate = FormatScopeDate(dates[0]);
        var lastDate = FormatScopeDate(dates[^1]);

        if (dates.Count == 1)
        {
            return firstDate;
        }

        // The dates are continuous when the span in days equals the number of distinct dates. For
        // example, days 10 to 14 with five dates give "from … to …". Days 10, 11 and 14 span 5
        // days with only 3 dates, so the text starts with "3 dates".
        var isContinuousRange = dates[^1].DayNumber - dates[0].DayNumber + 1 == dates.Count;
        return isContinuousRange
            ? $"from {firstDate} to {lastDate}"
            : $"{dates.Count} dates, from {firstDate} to {lastDate}";
    }

    private static string FormatScopeDate(DateOnly date)
    {
        // Day and month only, each followed by a dot and with no year. The invariant culture keeps
        // this fixed pattern whatever the user's locale.
        return date.ToString("dd.MM.", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rebuilds every card from the current fields. The validation references are nulled first, and
    /// the card builders set them again through out parameters and the channel dictionary.
    /// UpdateAllValidationTexts therefore has to run last, or it would write to blocks that are no
    /// longer shown.
    /// </summary>
    private void RefreshUi()
    {
        // Date targets are rebuilt before any card is built.
        RebuildDateTargetsFromWeekdays();
        _numericSummaryUpdates.Clear();
        _channelValidationBlocks.Clear();
        _groupsValidationBlock = null;
        _daysValidationBlock = null;
        _dayPartsValidationBlock = null;
        _channelDayPartValidationBlock = null;
        _intervalValidationBlock = null;

        cpLeftTable1.Content = BuildEditorGoalCard();
        cpRightTable1.Content = BuildMirrorGoalCard();

        // Each generic percent card gets the current strictness, a setter that writes it back to
        // the window field, and the equalize and proportionalize handlers for its rows.
        cpLeftTable2.Content = BuildEditorPercentCard(
            "Set Channel Groups Percentages",
            _groupRows,
            _groupStrictness,
            value => _groupStrictness = value,
            OnEqualizeGroups,
            OnProportionalizeGroups,
            out _groupsValidationBlock,
            tableNumber: 2);
        cpRightTable2.Content = BuildMirrorPercentCard(
            "Compare Channel Groups Percentages",
            _groupRows,
            CreateGroupMirrorGetter(),
            tableNumber: 2);

        cpLeftTable3.Content = BuildEditorChannelCard();
        cpRightTable3.Content = BuildMirrorChannelCard();

        cpLeftTable4.Content = BuildEditorPercentCard(
            "Set Day Part Percentages",
            _dayPartRows,
            _dayPartStrictness,
            value => _dayPartStrictness = value,
            OnEqualizeDayParts,
            OnProportionalizeDayParts,
            out _dayPartsValidationBlock,
            tableNumber: 4);
        cpRightTable4.Content = BuildMirrorPercentCard(
            "Compare Day Part Percentages",
            _dayPartRows,
            CreateDayPartMirrorGetter(),
            tableNumber: 4);

        cpLeftTable5.Content = BuildEditorMatrixCard();
        cpRightTable5.Content = BuildMirrorMatrixCard();

        cpLeftTable6.Content = BuildEditorIntervalCard();
        cpRightTable6.Content = BuildMirrorIntervalCard();

        cpLeftTable7.Content = BuildEditorPercentCard(
            "Set Percentage Per Days",
            _weekdayRows,
            _dayStrictness,
            value => _dayStrictness = value,
            OnEqualizeDays,
            OnProportionalizeDays,
            out _daysValidationBlock,
            tableNumber: 7);
        // The day comparison uses rows from CreateWeekdayComparisonRows instead of _weekdayRows,
        // which the editor card on the left edits.
        cpRightTable7.Content = BuildMirrorPercentCard(
            "Compare Percentage Per Days",
            CreateWeekdayComparisonRows(),
            CreateDayMirrorGetter(),
            tableNumber: 7);

        UpdateAllValidationTexts();
    }

    /// <summary>
    /// Editor for the goal: the metric to optimize, a desired whole-number value and a direction.
    /// Below them sit the dispersion slider and a collapsible panel of advanced filters.
    /// </summary>
    private UIElement BuildEditorGoalCard()
    {
        var stack = CreateCard();
        var grid = CreateTableGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

        AddHeader(grid, 0, "Metric");
        AddHeader(grid, 1, "Desired");
        AddHeader(grid, 2, "Boundary");

        var metricCombo = new ComboBox
        {
            Width = 150,
            ItemsSource = Enum.GetValues(typeof(AutoFillV2MetricType)),
            SelectedItem = _metricType,
        };
        metricCombo.SelectionChanged += (_, _) =>
        {
            if (metricCombo.SelectedItem is AutoFillV2MetricType selectedMetric)
            {
                // A new goal metric makes a shown proposal stale; it is dropped before the stats
                // are rebuilt.
                MarkProposalDirty();
                // ApplyGoalMetricChange runs before RefreshUi, so the rebuilt cards use the new
                // metric. RefreshUi also replaces this combo box.
                ApplyGoalMetricChange(selectedMetric);
                RefreshUi();
            }
        };
        AddCell(grid, 1, 0, metricCombo, TextAlignment.Right);

        var valueBox = CreateNumericTextBox(_desiredValue, 90d, true);
        // The desired value is kept as a whole number on every keystroke. For example, 12.5 is
        // stored as 13. A new goal makes a shown proposal stale.
        valueBox.TextChanged += (_, _) =>
        {
            _desiredValue = decimal.Round(ParseDecimal(valueBox.Text, _desiredValue), 0, MidpointRounding.AwayFromZero);
            MarkProposalDirty();
        };
        // On leaving the box, its text is rewritten to the rounded value that was stored.
        valueBox.LostFocus += (_, _) => FinalizeNumericEdit(valueBox, FormatWholeNumber(_desiredValue));
        AddCell(grid, 1, 1, valueBox, TextAlignment.Right);

        // A change of direction also makes a shown proposal stale.
        AddCell(grid, 1, 2, CreateDirectionComboBox(_goalDirection, direction => { _goalDirection = direction; MarkProposalDirty(); }), TextAlignment.Center);
        stack.Children.Add(grid);
        stack.Children.Add(CreateDispersionRow());
        stack.Children.Add(CreateAdvancedRow("goal-advanced", BuildGoalAdvancedPanel()));

        return WrapCard("Define Goals", 1, stack);
    }

    /// <summary>
    /// Compares every metric in the enum, one row each: desired, current and proposed totals.
    /// Without an accepted proposal the proposed column shows the totals of an empty
    /// AutoFillV2Stats. Only the selected metric's row can be highlighted.
    /// </summary>
    private UIElement BuildMirrorGoalCard()
    {
        var stack = CreateCard();
        var grid = CreateTableGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

        AddHeader(grid, 0, "Metric");
        AddHeader(grid, 1, "Desired");
        AddHeader(grid, 2, "Current");
        AddHeader(grid, 3, "Proposed");

        var rowIndex = 1;
        foreach (AutoFillV2MetricType metric in Enum.GetValues(typeof(AutoFillV2MetricType)))
        {
            var currentStats = BuildCurrentStats(metric);
            var proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(metric);
            var isSelected = metric == _metricType;
            var highlight = isSelected && ShouldHighlightGoal(proposedStats.TotalValue);

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
            AddCell(grid, rowIndex, 0, CreateReadOnlyTextBlock(metric.ToString(), false, isSelected), TextAlignment.Left);
            // Only the selected metric uses the value being edited. The other rows show the goal
            // stored for their metric.
            var desiredMetricValue = isSelected ? _desiredValue : GetGoalValueForMetric(metric);
            AddCell(grid, rowIndex, 1, CreateReadOnlyTextBlock(FormatWholeNumber(desiredMetricValue), false, isSelected), TextAlignment.Right);
            AddCell(grid, rowIndex, 2, CreateReadOnlyTextBlock(FormatNumber(currentStats.TotalValue), false, isSelected), TextAlignment.Right);
            AddCell(grid, rowIndex, 3, CreateReadOnlyTextBlock(FormatNumber(proposedStats.TotalValue), highlight, isSelected), TextAlignment.Right);
            rowIndex++;
        }

        stack.Children.Add(grid);
        // The footer diff is computed from _proposedStats and _desiredValue, not from the
        // per-metric stats built in the loop above.
        stack.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            Text = AcceptedProposal == null
                ? "Calculate to see a proposal for these settings."
                : (AcceptedProposal.StoppedEarly ? "Stopped early — current solution. " : "") + "Diff: " + FormatSignedPercent(_proposedStats.TotalValue, _desiredValue),
            Foreground = ShouldHighlightGoal(_proposedStats.TotalValue) ? Brushes.DarkRed : Brushes.DimGray,
        });

        return WrapCard("Compare Goals", 1, stack);
    }

    /// <summary>
    /// Dispersion slider from 0 to 11 in whole steps, with a label that shows "focused" at 0 and
    /// "uniform" at 11.
    /// </summary>
    private UIElement CreateDispersionRow()
    {
        var grid = CreateTableGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

        AddHeader(grid, 0, "Dispersion");

        var valueText = CreateReadOnlyTextBlock(GetDispersionDisplayText(_dispersionLevel), false, true);
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 11,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Width = 100,
            Value = _dispersionLevel,
        };
        slider.ValueChanged += (_, _) =>
        {
            // The slider value is rounded and clamped to 0–11. An unchanged value returns early,
            // which also ends the extra ValueChanged raised by writing slider.Value below.
            var newValue = Math.Clamp((int)Math.Round(slider.Value), 0, 11);
            if (newValue == _dispersionLevel)
            {
                return;
            }

            _dispersionLevel = newValue;
            // A new dispersion makes a shown proposal stale.
            MarkProposalDirty();
            slider.Value = _dispersionLevel;
            valueText.Text = GetDispersionDisplayText(_dispersionLevel);
        };
        // The full rebuild waits until dragging ends or focus leaves, because RefreshUi replaces
        // this slider and would break a drag that is still in progress.
        slider.LostMouseCapture += (_, _) => RefreshUi();
        slider.LostKeyboardFocus += (_, _) => RefreshUi();
        AddCell(grid, 1, 1, slider, TextAlignment.Center);
        AddCell(grid, 1, 2, valueText, TextAlignment.Center);

        return grid;
    }

    /// <summary>
    /// Advanced filters: three ignore options and a pRTG threshold. Any change rebuilds the scoped
    /// terms. An option that the forecast filter already forces is disabled and gets a tooltip
    /// saying so.
    /// </summary>
    private UIElement BuildGoalAdvancedPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };

        var zeroMajorityCheckBox = new CheckBox
        {
            Content = "Ignore programs with zero majority",
            IsChecked = _ignoreZeroMajorityPrograms,
            Margin = new Thickness(0, 0, 0, 4),
            IsEnabled = !_forceIgnoreZeroMajorityPrograms,
        };
        if (_forceIgnoreZeroMajorityPrograms)
        {
            zeroMajorityCheckBox.ToolTip = "This option is already applied by the current forecast filter.";
        }
        zeroMajorityCheckBox.Checked += (_, _) =>
        {
            _ignoreZeroMajorityPrograms = true;
            RebuildScopedTermsForAdvancedFilters();
        };
        zeroMajorityCheckBox.Unchecked += (_, _) =>
        {
            _ignoreZeroMajorityPrograms = false;
            RebuildScopedTermsForAdvancedFilters();
        };
        panel.Children.Add(zeroMajorityCheckBox);

        var noDataCheckBox = new CheckBox
        {
            Content = "Ignore programs with no referenced data found",
            IsChecked = _ignoreNoDataPrograms,
            Margin = new Thickness(0, 0, 0, 4),
            IsEnabled = !_forceIgnoreNoDataPrograms,
        };
        if (_forceIgnoreNoDataPrograms)
        {
            noDataCheckBox.ToolTip = "This option is already applied by the current forecast filter.";
        }
        noDataCheckBox.Checked += (_, _) =>
        {
            _ignoreNoDataPrograms = true;
            RebuildScopedTermsForAdvancedFilters();
        };
        noDataCheckBox.Unchecked += (_, _) =>
        {
            _ignoreNoDataPrograms = false;
            RebuildScopedTermsForAdvancedFilters();
        };
        panel.Children.Add(noDataCheckBox);

        var notEmittingCheckBox = new CheckBox
        {
            Content = "Ignore programs marked not emitting",
            IsChecked = _ignoreNotEmittingPrograms,
            Margin = new Thickness(0, 0, 0, 4),
            IsEnabled = !_forceIgnoreNotEmittingPrograms,
        };
        if (_forceIgnoreNotEmittingPrograms)
        {
            notEmittingCheckBox.ToolTip = "This option is already applied by the current forecast filter.";
        }
        notEmittingCheckBox.Checked += (_, _) =>
        {
            _ignoreNotEmittingPrograms = true;
            RebuildScopedTermsForAdvancedFilters();
        };
        notEmittingCheckBox.Unchecked += (_, _) =>
        {
            _ignoreNotEmittingPrograms = false;
            RebuildScopedTermsForAdvancedFilters();
        };
        panel.Children.Add(notEmittingCheckBox);

        var amrRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var amrCheckBox = new CheckBox
        {
            Content = "Ignore pRTG below",
            IsChecked = _ignoreAmrBelowEnabled,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var amrValueBox = CreateNumericTextBox(_ignoreAmrBelowValue, 70d, false);
        amrValueBox.Margin = new Thickness(8, 0, 0, 0);
        amrValueBox.IsEnabled = _ignoreAmrBelowEnabled;
        // The threshold is stored on each keystroke, rounded to 2 places with decimal.Round's
        // default banker's rounding. For example, 1.005 becomes 1.00. Typing does not rebuild the
        // terms.
        amrValueBox.TextChanged += (_, _) => _ignoreAmrBelowValue = decimal.Round(ParseDecimal(amrValueBox.Text, _ignoreAmrBelowValue), 2);
        // The terms are rebuilt only when focus leaves and the threshold is switched on, so a
        // disabled threshold never changes the scope.
        amrValueBox.LostFocus += (_, _) =>
        {
            FinalizeNumericEdit(amrValueBox, FormatNumber(_ignoreAmrBelowValue));
            if (_ignoreAmrBelowEnabled)
            {
                RebuildScopedTermsForAdvancedFilters();
            }
        };
        amrCheckBox.Checked += (_, _) =>
        {
            _ignoreAmrBelowEnabled = true;
            amrValueBox.IsEnabled = true;
            RebuildScopedTermsForAdvancedFilters();
        };
        amrCheckBox.Unchecked += (_, _) =>
        {
            _ignoreAmrBelowEnabled = false;
            amrValueBox.IsEnabled = false;
            RebuildScopedTermsForAdvancedFilters();
        };

        amrRow.Children.Add(amrCheckBox);
        amrRow.Children.Add(amrValueBox);
        panel.Children.Add(amrRow);

        return panel;
    }

    /// <summary>
    /// Factor for the level currently set on the slider.
    /// </summary>
    private decimal GetDispersionFactor()
    {
        return GetDispersionFactor(_dispersionLevel);
    }

    /// <summary>
    /// Level 11 is the top of the slider and means uniform spreading.
    /// </summary>
    private bool IsUniformDispersionMode()
    {
        return _dispersionLevel >= 11;
    }

    private static string GetDispersionDisplayText(int dispersionLevel)
    {
        return dispersionLevel switch
        {
            <= 0 => "focused",
            >= 11 => "uniform",
            _ => dispersionLevel.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Maps a level to a factor from 1.0 to 1.5: 1 + (9^(level/5) − 1) × 0.00625, rounded to 4
    /// places. For example, level 1 gives 1.0034, level 5 gives 9 − 1 = 8 and so 1.05, and level 10
    /// gives 81 − 1 = 80 and so 1.5. Levels of 0 or less return 1.0, and 11 or more return 1.5.
    /// </summary>
    private static decimal GetDispersionFactor(int dispersionLevel)
    {
        if (dispersionLevel <= 0)
        {
            return 1.0m;
        }

        if (dispersionLevel >= 11)
        {
            return 1.5m;
        }

        var curvedDispersion = Math.Pow(9.0, dispersionLevel / 5.0);
        return decimal.Round(1.0m + (decimal)((curvedDispersion - 1.0) * 0.00625), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// One percent table per channel group, each followed by its own validation text, stored in
    /// _channelValidationBlocks under the group key. A null group key is stored under an empty
    /// string. The equalize and proportionalize buttons are enabled only when there are channels. A
    /// strictness change rebuilds the window at once. Toggling the card's checkbox also marks table
    /// 3 as edited.
    /// </summary>
    private UIElement BuildEditorChannelCard()
    {
        var stack = CreateCard();

        foreach (var group in _channelRows.GroupBy(row => new { row.GroupKey, row.GroupName }))
        {
            var groupKey = group.Key.GroupKey ?? string.Empty;
            stack.Children.Add(CreateGroupLabel(group.Key.GroupName ?? "Group"));
            stack.Children.Add(CreatePercentTable(group.ToList()));
            var validationText = CreateValidationText();
            _channelValidationBlocks[groupKey] = validationText;
            stack.Children.Add(validationText);
        }

        stack.Children.Add(CreateActionButtonRow(OnEqualizeChannels, OnProportionalizeChannels, _channelRows.Count > 0));

        stack.Children.Add(CreateAdvancedRow("channels", CreateStrictnessRow(_channelStrictness, value =>
        {
            _channelStrictness = value;
            RefreshUi();
        })));

        return WrapCard(
            "Set Channel Percentages",
            3,
            stack,
            _useChannelPercentages,
            selected =>
            {
                _useChannelPercentages = selected;
                SetTableEdited(3, true);
                RefreshUi();
            },
            metricTableNumber: 3);
    }
}
