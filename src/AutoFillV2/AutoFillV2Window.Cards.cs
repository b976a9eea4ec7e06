/*
 * Builds the bordered "cards" of the AutoFill V2 window. Each percentage table has an editor card
 * with inputs, action buttons and validation text, and a mirror card that only compares values;
 * both are keyed by a table number (2 to 7). WrapCard gives every card a coloured header and may
 * add a metric picker, a "Use" checkbox and a Show/Hide button. It reads the shared
 * `_collapsedSectionStates` by table number, so editor and mirror cards of one table collapse
 * together. Handlers update window fields and then call RefreshUi, and expansion is read only
 * while a card is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    /// <summary>
    /// Groups channel rows by the (GroupKey, GroupName) pair, so two groups with the same name but
    /// different keys get separate tables. A null name is labelled "Group". The card passes an
    /// enabled flag but no toggle, so its header shows only the title and its body is dimmed when
    /// table 3 is off.
    /// </summary>
    private UIElement BuildMirrorChannelCard()
    {
        var stack = CreateCard();
        // The value getter is created once and shared by every group table on this card.
        var valueGetter = CreateChannelMirrorGetter();
        foreach (var group in _channelRows.GroupBy(row => (row.GroupKey, row.GroupName)))
        {
            stack.Children.Add(CreateGroupLabel(group.Key.GroupName ?? "Group"));
            stack.Children.Add(CreateMirrorPercentTable(group.ToList(), valueGetter, GetHighlightThresholdForTable(3)));
        }

        return WrapCard("Compare Channel Percentages", 3, stack, _useChannelPercentages);
    }

    /// <summary>
    /// Editor for table 6: a matrix of interval rows against the codes of the spots in scope,
    /// followed by the interval mode picker, the equalize/proportional buttons with an "Apply to"
    /// scope, the strictness setting and the validation text.
    /// </summary>
    private UIElement BuildEditorIntervalCard()
    {
        var stack = CreateCard();
        stack.Children.Add(CreateMatrixTable(_intervalSpotRows.ToList(), _scopeSpots.Select(spot => spot.spotcode).ToList(), true, false, true, true, true, true));

        var metricGrid = CreateTableGrid();
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        AddHeader(metricGrid, 0, "Rows");
        AddHeader(metricGrid, 1, "Mode");
        AddCell(metricGrid, 1, 0, CreateReadOnlyTextBlock("Interval"));
        var intervalModeCombo = new ComboBox { Width = 100, ItemsSource = Enum.GetValues(typeof(AutoFillV2IntervalMode)), SelectedItem = _intervalMode };
        intervalModeCombo.SelectionChanged += (_, _) =>
        {
            // SelectedItem can be null or not an interval mode while the selection changes;
            // returning leaves the stored mode and stats untouched.
            if (intervalModeCombo.SelectedItem is not AutoFillV2IntervalMode mode)
            {
                return;
            }

            _intervalMode = mode;
            _currentStats = BuildCurrentStats();
            // With no accepted proposal, the proposed stats are reset to an empty object instead
            // of being computed from `_metricType`.
            _proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(_metricType);
            InitializeIntervalSpotRows();
            // Accept is enabled only if a proposal exists and it either has at least one operation
            // or overwrites existing data. For example, a proposal with 0 operations and
            // OverwriteExisting false leaves the button disabled.
            btnAccept.IsEnabled = AcceptedProposal != null && (AcceptedProposal.Operations.Count > 0 || AcceptedProposal.OverwriteExisting);
            RefreshUi();
        };
        AddCell(metricGrid, 1, 1, intervalModeCombo, TextAlignment.Right);

        stack.Children.Add(metricGrid);

        // The first option's label comes from GetIntervalActionScopeLabel, and the second is
        // fixed.
        var intervalActionScopeOptions = new List<IntervalActionScopeOption>
        {
            new() { Label = GetIntervalActionScopeLabel(), Scope = IntervalActionScope.Interval },
            new() { Label = "Spots →", Scope = IntervalActionScope.Spots }
        };
        // DisplayMemberPath shows Label, and SelectedValuePath makes SelectedValue the
        // IntervalActionScope enum, which is how the initial value is matched and read back.
        var actionScopeCombo = new ComboBox
        {
            Width = 100,
            DisplayMemberPath = "Label",
            SelectedValuePath = "Scope",
            ItemsSource = intervalActionScopeOptions,
            SelectedValue = _intervalActionScope
        };
        // Only stores the chosen scope; no refresh is triggered, so nothing on screen changes when
        // it is picked.
        actionScopeCombo.SelectionChanged += (_, _) =>
        {
            if (actionScopeCombo.SelectedValue is IntervalActionScope scope)
            {
                _intervalActionScope = scope;
            }
        };
        var actionRightStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        actionRightStack.Children.Add(new TextBlock { Text = "Apply to", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        actionRightStack.Children.Add(actionScopeCombo);

        // The buttons are enabled only when there is at least one interval row, and the "Apply to"
        // picker sits to their right.
        stack.Children.Add(CreateActionButtonRow(OnEqualizeIntervalRows, OnProportionalizeIntervalRows, _intervalSpotRows.Count > 0, actionRightStack));

        // The key "intervals" stores whether this Advanced section is open, so the state survives
        // the card being rebuilt.
        stack.Children.Add(CreateAdvancedRow("intervals", CreateStrictnessRow(_intervalSpotStrictness, value =>
        {
            _intervalSpotStrictness = value;
            RefreshUi();
        })));
        _intervalValidationBlock = CreateValidationText();
        stack.Children.Add(_intervalValidationBlock);
        // Turning the Use box on or off marks table 6 as edited before refreshing. The final 6
        // makes WrapCard add the metric picker for table 6.
        return WrapCard("Set time interval and spots", 6, stack, _useIntervalSpotPercentages, value =>
        {
            _useIntervalSpotPercentages = value;
            SetTableEdited(6);
            RefreshUi();
        }, 6);
    }

    /// <summary>
    /// Read-only comparison for table 6, using the same rows and spot columns as the editor and the
    /// highlight threshold of table 6.
    /// </summary>
    private UIElement BuildMirrorIntervalCard()
    {
        var stack = CreateCard();
        var valueGetter = GetIntervalSpotMirrorValues();
        stack.Children.Add(CreateMirrorMatrixTable(_intervalSpotRows.ToList(), _scopeSpots.Select(spot => spot.spotcode).ToList(), valueGetter, true, true, false, GetHighlightThresholdForTable(6), true));
        return WrapCard("Compare time interval and spots", 6, stack, _useIntervalSpotPercentages);
    }

    /// <summary>
    /// Shared editor card for the single-column percentage tables. The table number picks both the
    /// enabled flag and the Use callback. Any number other than 2, 4 or 7 counts as enabled and
    /// gets no Use checkbox or Show/Hide button, though the metric picker is still added.
    /// </summary>
    private UIElement BuildEditorPercentCard(string title, ObservableCollection<AutoFillV2PercentRow> rows, int strictness, Action<int> strictnessSetter, Action equalizeAction, Action proportionalizeAction, out TextBlock validationBlock, int tableNumber)
    {
        var stack = CreateCard();
        stack.Children.Add(CreatePercentTable(rows.ToList()));
        // The action buttons are enabled only when the collection has rows.
        stack.Children.Add(CreateActionButtonRow(equalizeAction, proportionalizeAction, rows.Count > 0));
        // The title doubles as the Advanced state key, so two cards with the same title would open
        // and close their Advanced sections together.
        stack.Children.Add(CreateAdvancedRow(title, CreateStrictnessRow(strictness, value =>
        {
            strictnessSetter(value);
            RefreshUi();
        })));
        // Handed back through the out parameter so the caller can later write validation messages
        // into this block.
        validationBlock = CreateValidationText();
        stack.Children.Add(validationBlock);

        return WrapCard(title, tableNumber, stack, tableNumber switch
        {
            2 => _useGroupPercentages,
            4 => _useDayPartPercentages,
            7 => _useDayPercentages,
            _ => true
        }, tableNumber switch
        {
            2 => value =>
            {
                _useGroupPercentages = value;
                SetTableEdited(2);
                RefreshUi();
            },
            4 => value =>
            {
                _useDayPartPercentages = value;
                SetTableEdited(4);
                RefreshUi();
            },
            7 => value =>
            {
                _useDayPercentages = value;
                SetTableEdited(7);
                RefreshUi();
            },
            _ => null
        }, tableNumber);
    }

    /// <summary>
    /// Comparison counterpart of BuildEditorPercentCard. It gets the enabled flag for dimming but
    /// no toggle or metric number, so its header is title only.
    /// </summary>
    private UIElement BuildMirrorPercentCard(string title, ObservableCollection<AutoFillV2PercentRow> rows, Func<AutoFillV2PercentRow, (decimal, decimal, decimal, decimal)> valueGetter, int tableNumber)
    {
        var stack = CreateCard();
        stack.Children.Add(CreateMirrorPercentTable(rows.ToList(), valueGetter, GetHighlightThresholdForTable(tableNumber)));
        return WrapCard(title, tableNumber, stack, tableNumber switch
        {
            2 => _useGroupPercentages,
            4 => _useDayPartPercentages,
            7 => _useDayPercentages,
            _ => true
        });
    }

    /// <summary>
    /// Editor for table 5: one matrix per channel group, with day part names as columns. A null
    /// group name becomes an empty label.
    /// </summary>
    private UIElement BuildEditorMatrixCard()
    {
        var stack = CreateCard();
        foreach (var group in _channelDayPartRows.GroupBy(row => row.GroupName ?? string.Empty))
        {
            stack.Children.Add(CreateGroupLabel(group.Key));
            stack.Children.Add(CreateMatrixTable(group.ToList(), _dayPartRows.Select(row => row.Name).ToList(), false, false, true, false, true, false));
        }

        // Adds a "Set default" button beside equalize/proportional that runs
        // ApplyDefaultDayPartsToChannels. The null means no control on the right.
        stack.Children.Add(CreateActionButtonRow(OnEqualizeChannelDayPartRows, OnProportionalizeChannelDayPartRows, _channelDayPartRows.Count > 0, null, new[] { ("Set default", (Action)ApplyDefaultDayPartsToChannels) }));
        stack.Children.Add(CreateAdvancedRow("channelDayParts", CreateStrictnessRow(_channelDayPartStrictness, value =>
        {
            _channelDayPartStrictness = value;
            RefreshUi();
        })));
        _channelDayPartValidationBlock = CreateValidationText();
        stack.Children.Add(_channelDayPartValidationBlock);
        return WrapCard("Set Day Parts Per Channels", 5, stack, _useChannelDayPartPercentages, value =>
        {
            _useChannelDayPartPercentages = value;
            SetTableEdited(5);
            RefreshUi();
        }, 5);
    }

    /// <summary>
    /// The lookup is fetched once and shared by every group matrix. The top margin of 8 on each
    /// label separates the groups visually.
    /// </summary>
    private UIElement BuildMirrorMatrixCard()
    {
        var stack = CreateCard();
        var valueLookup = GetChannelDayPartMirrorValues();
        foreach (var group in _channelDayPartRows.GroupBy(row => row.GroupName ?? string.Empty))
        {
            stack.Children.Add(CreateGroupLabel(group.Key, new Thickness(0, 8, 0, 0)));
            stack.Children.Add(CreateMirrorMatrixTable(group.ToList(), _dayPartRows.Select(row => row.Name).ToList(), valueLookup, false, false, false, GetHighlightThresholdForTable(5), false));
        }

        return WrapCard("Compare Day Parts Per Channels", 5, stack, _useChannelDayPartPercentages);
    }

    private StackPanel CreateCard()
    {
        var panel = new StackPanel();
        // Continue lets Tab move through the card's controls and then on to the next element
        // instead of cycling inside the card.
        KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Continue);
        return panel;
    }

    /// <summary>
    /// With `isEnabled` null the header is a plain title and the content is never dimmed or
    /// blocked. With a value, a header grid is built and the content is dimmed when the value is
    /// false. `onToggle` adds the Use box and the Show/Hide button; `metricTableNumber` adds the
    /// metric picker.
    /// </summary>
    private Border WrapCard(string title, int tableNumber, StackPanel panel, bool? isEnabled = null, Action<bool>? onToggle = null, int? metricTableNumber = null)
    {
        var isOn = isEnabled ?? true;
        // A disabled card uses the dimmed brush for both its border and its header.
        var cardBrush = isOn ? GetTableBrush(tableNumber) : GetDimmedTableBrush(tableNumber);
        var textBrush = Brushes.White;
        
        // Default: All cards are expanded by default unless explicitly collapsed
        var isExpanded = !_collapsedSectionStates.GetValueOrDefault(tableNumber);

        var outer = new Border
        {
            BorderBrush = cardBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.White
        };

        var dock = new DockPanel();
        var headerBorder = new Border
        {
            Background = cardBrush,
            Padding = new Thickness(10, 6, 10, 6),
            MinHeight = 38
        };

        // The title column takes the remaining width, and optional auto columns follow.
        // `columnIndex` starts at 1, so the toggle group lands in column 2 when a metric picker is
        // present and in column 1 otherwise.
        if (isEnabled.HasValue)
        {
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (metricTableNumber.HasValue)
            {
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            if (onToggle is not null)
            {
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            headerGrid.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            int columnIndex = 1;
            if (metricTableNumber.HasValue)
            {
                var metricCombo = new ComboBox
                {
                    Width = 110,
                    Margin = new Thickness(12, 0, 0, 0),
                    ItemsSource = Enum.GetValues(typeof(AutoFillV2MetricType)),
                    SelectedItem = GetTableMetric(metricTableNumber.Value),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                metricCombo.SelectionChanged += (_, _) =>
                {
                    if (metricCombo.SelectedItem is AutoFillV2MetricType metric)
                    {
                        // Metrics are stored per table number in `_tableMetrics`, which
                        // GetTableMetric reads when the picker is next built.
                        _tableMetrics[metricTableNumber.Value] = metric;
                        // The table is now scored on another metric, so a shown proposal is stale.
                        MarkProposalDirty();
                        // Only tables the user has not edited are rebuilt for the new metric.
                        // Edited tables keep their values.
                        if (!IsTableEdited(metricTableNumber.Value))
                        {
                            ReinitializeTableForMetric(metricTableNumber.Value);
                        }
                        RefreshUi();
                    }
                };
                Grid.SetColumn(metricCombo, columnIndex++);
                headerGrid.Children.Add(metricCombo);
            }
            if (onToggle is not null)
            {
                var rightSide = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var toggle = new CheckBox
                {
                    Content = new TextBlock { Text = "Use", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold },
                    IsChecked = isEnabled.Value,
                    Foreground = textBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0)
                };
                // The collapse state is written before `onToggle` runs because the editor
                // callbacks call RefreshUi, and the rebuilt card must already see the new state.
                toggle.Checked += (_, _) =>
                {
                    _collapsedSectionStates[tableNumber] = false; // Expand when enabled
                    onToggle(true);
                };
                toggle.Unchecked += (_, _) =>
                {
                    _collapsedSectionStates[tableNumber] = true; // Collapse when disabled
                    onToggle(false);
                };
                rightSide.Children.Add(toggle);
                
                // Expand/Collapse button
                var expandCollapseButton = new Button
                {
                    Content = isExpanded ? "Hide ▲" : "Show ▼",
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(6, 1, 6, 1),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    BorderThickness = new Thickness(0),
                    Foreground = textBrush,
                    Background = Brushes.Transparent
                };
                // The button content was set to a string just above, so this branch always runs
                // and replaces it with a white, semibold TextBlock.
                if (expandCollapseButton.Content is string contentText)
                {
                    expandCollapseButton.Content = new TextBlock { Text = contentText.Replace("â–˛", "▲").Replace("â–Ľ", "▼"), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
                }
                expandCollapseButton.Click += (_, _) =>
                {
                    // A missing key counts as not collapsed, so the first click on a new table
                    // collapses it. The change becomes visible only after RefreshUi rebuilds the
                    // card.
                    _collapsedSectionStates[tableNumber] = !_collapsedSectionStates.GetValueOrDefault(tableNumber);
                    RefreshUi();
                };
                rightSide.Children.Add(expandCollapseButton);
                Grid.SetColumn(rightSide, columnIndex);
                headerGrid.Children.Add(rightSide);
            }
            headerBorder.Child = headerGrid;
        }
        else
        {
            headerBorder.Child = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush
            };
        }

        DockPanel.SetDock(headerBorder, Dock.Top);
        dock.Children.Add(headerBorder);
        
        // Wrap content in a Grid to overlay a transparent cover when disabled
        var contentGrid = new Grid();
        
        // When collapsed, `contentGrid` stays empty and only the header is shown.
        if (isExpanded)
        {
            // Opacity 0.55 and disabled hit-testing apply only to cards that have an enabled flag
            // set to false. Cards without a flag are always opaque and interactive.
            contentGrid.Children.Add(new Border
            {
                Padding = new Thickness(10),
                Child = panel,
                Opacity = isEnabled.HasValue && !isOn ? 0.55 : 1,
                IsHitTestVisible = isEnabled.HasValue ? isOn : true,
                Focusable = false
            });

            if (isEnabled.HasValue && !isOn)
            {
                // The cast requires GetDimmedTableBrush to return a SolidColorBrush. An alpha of
                // 30 out of 255 gives a tint of about 12%.
                var dimColor = ((SolidColorBrush)GetDimmedTableBrush(tableNumber)).Color;
                contentGrid.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(30, dimColor.R, dimColor.G, dimColor.B)),
                    IsHitTestVisible = true,
                    Focusable = false
                }); // Semi-transparent cover that blocks interaction with the content
            }
        }
        
        dock.Children.Add(contentGrid);
        outer.Child = dock;
        return outer;
    }

    /// <summary>
    /// The open state is kept in `_advancedStates` under `stateKey`. A key that has never been set
    /// means the section starts collapsed.
    /// </summary>
    private UIElement CreateAdvancedRow(string stateKey, UIElement content)
    {
        var container = new StackPanel();
        var isExpanded = _advancedStates.GetValueOrDefault(stateKey);

        var toggleButton = new Button
        {
            Content = "Advanced ▼",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(2),
            Margin = new Thickness(0, 5, 0, 5),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = System.Windows.Media.Brushes.Gray,
            FontStyle = System.Windows.FontStyles.Italic,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        toggleButton.Content = isExpanded ? "Advanced ▲" : "Advanced ▼";

        var advancedPanel = new StackPanel { Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed };
        advancedPanel.Children.Add(content);

        // Flips the visibility from the panel's current state and saves it, so the section opens
        // or closes in place without RefreshUi.
        toggleButton.Click += (_, _) =>
        {
            var wasExpanded = advancedPanel.Visibility == Visibility.Visible;
            var nowExpanded = !wasExpanded;
            advancedPanel.Visibility = nowExpanded ? Visibility.Visible : Visibility.Collapsed;
            // Saving the new state lets a rebuilt card reopen in the same state.
            _advancedStates[stateKey] = nowExpanded;
            toggleButton.Content = nowExpanded ? "Advanced ▲" : "Advanced ▼";
        };

        // Ensure the button shows the correct arrow on first load
        toggleButton.Content = advancedPanel.Visibility == Visibility.Visible ? "Advanced ▲" : "Advanced ▼";

        container.Children.Add(toggleButton);
        container.Children.Add(advancedPanel);
        return container;
    }
}
