/*
 * Redistributes percentages in the AutoFill V2 window's editable tables and builds the small WPF
 * controls those tables use. Each table has an equalize handler and a proportionalize handler:
 * groups, channels within a group, weekdays, day parts, channel by day-part rows, and interval
 * rows. Each handler runs a redistribution helper, clears row selection, marks its table edited by
 * number and refreshes the validation texts. The split helpers give the last row or cell the
 * remainder, so a total lands exactly on its target despite decimal rounding. The target helpers
 * multiply group, channel, cell and interval percentages into absolute amounts keyed per matrix
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CampaignEditor.AutoFillV2
{
    /// <summary>
    /// Interaction logic for AutoFillV2Window.xaml
    /// </summary>
    public partial class AutoFillV2Window : Window
    {
        /// <summary>
        /// Rebuilds all seven comparison panels from the current rows. The trailing numbers 2, 4
        /// and 7 are the same table indices the handlers below pass to SetTableEdited.
        /// </summary>
        private void RefreshComparisonPanels()
        {
            cpRightTable1.Content = BuildMirrorGoalCard();
            cpRightTable2.Content = BuildMirrorPercentCard("Compare Channel Groups Percentages", _groupRows, CreateGroupMirrorGetter(), 2);
            cpRightTable3.Content = BuildMirrorChannelCard();
            cpRightTable4.Content = BuildMirrorPercentCard("Compare Day Part Percentages", _dayPartRows, CreateDayPartMirrorGetter(), 4);
            cpRightTable5.Content = BuildMirrorMatrixCard();
            cpRightTable6.Content = BuildMirrorIntervalCard();
            cpRightTable7.Content = BuildMirrorPercentCard("Compare Percentage Per Days", CreateWeekdayComparisonRows(), CreateDayMirrorGetter(), 7);
        }

        /// <summary>
        /// Month and Day have their own labels; any other mode value falls through to the weeks
        /// label.
        /// </summary>
        private string GetIntervalActionScopeLabel()
        {
            return _intervalMode switch
            {
                AutoFillV2IntervalMode.Month => "Months ↓",
                AutoFillV2IntervalMode.Day => "Days ↓",
                _ => "Weeks ↓"
            };
        }

        /// <summary>
        /// Headers always go into grid row 0, so data rows must start at row 1 or below.
        /// </summary>
        private void AddHeader(Grid grid, int column, string text)
        {
            AddCell(grid, 0, column, new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            }, TextAlignment.Center, true);
        }

        /// <summary>
        /// The label is fixed from areAllSelected when the button is built; a click only invokes
        /// toggleAction and never changes the text itself.
        /// </summary>
        private Button CreateSelectAllButton(bool areAllSelected, Action toggleAction)
        {
            Button button = new()
            {
                Content = areAllSelected ? "Deselect All" : "Select All",
                Margin = new Thickness(0),
                Padding = new Thickness(4, 1, 4, 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0)
            };

            button.Click += (_, _) => toggleAction();
            return button;
        }

        /// <summary>
        /// IsChecked is set in the initializer before the handlers are attached, so building the
        /// button never fires onChanged for its initial state.
        /// </summary>
        private ToggleButton CreateSelectionToggleButton(bool isSelected, Action<bool> onChanged)
        {
            ToggleButton button = new()
            {
                IsChecked = isSelected,
                Content = isSelected ? "Selected" : "Select",
                Margin = new Thickness(0),
                Padding = new Thickness(4, 1, 4, 1),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                FontWeight = FontWeights.SemiBold,
                Background = isSelected ? Brushes.LightSteelBlue : Brushes.Transparent
            };

            // Content and background are swapped in place, so the label stays in step with the
            // check state without rebuilding the grid.
            button.Checked += (_, _) =>
            {
                button.Content = "Selected";
                button.Background = Brushes.LightSteelBlue;
                onChanged(true);
            };

            button.Unchecked += (_, _) =>
            {
                button.Content = "Select";
                button.Background = Brushes.Transparent;
                onChanged(false);
            };

            return button;
        }

        /// <summary>
        /// The Grid attached row and column are set on the element before it joins the grid's
        /// children.
        /// </summary>
        private void AddControl(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Selected unlocked group rows share what is left of 100 after the unselected rows, in
        /// equal parts; with nothing selected, every unlocked row shares the whole 100.
        /// </summary>
        private void OnEqualizeGroups()
        {
            RedistributeSelectedPercentRows(_groupRows.ToList(), proportional: false, totalTarget: 100m);
            ClearSelection(_groupRows);
            SetTableEdited(2, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Same as the equalize handler, except the selected rows keep their relative sizes while
        /// being scaled to the remaining total.
        /// </summary>
        private void OnProportionalizeGroups()
        {
            RedistributeSelectedPercentRows(_groupRows.ToList(), proportional: true, totalTarget: 100m);
            ClearSelection(_groupRows);
            SetTableEdited(2, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Channels are redistributed separately within each GroupKey, so each group's channels sum
        /// to 100 on their own. Selection is checked per group: a group with no selected rows has
        /// all its unlocked rows equalized, even when another group has selected rows.
        /// </summary>
        private void OnEqualizeChannels()
        {
            foreach (var byGroup in _channelRows.GroupBy(row => row.GroupKey))
            {
                RedistributeSelectedPercentRows(byGroup.ToList(), proportional: false, totalTarget: 100m);
            }
            ClearSelection(_channelRows);
            SetTableEdited(3, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Proportional variant of the per-group channel split; each group is scaled to 100
        /// independently.
        /// </summary>
        private void OnProportionalizeChannels()
        {
            foreach (var byGroup in _channelRows.GroupBy(row => row.GroupKey))
            {
                RedistributeSelectedPercentRows(byGroup.ToList(), proportional: true, totalTarget: 100m);
            }
            ClearSelection(_channelRows);
            SetTableEdited(3, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Weekday rows are table 7; the split follows the same selected-or-all rule as the group
        /// table.
        /// </summary>
        private void OnEqualizeDays()
        {
            RedistributeSelectedPercentRows(_weekdayRows.ToList(), proportional: false, totalTarget: 100m);
            ClearSelection(_weekdayRows);
            SetTableEdited(7, true);
            UpdateAllValidationTexts();
        }

        private void OnProportionalizeDays()
        {
            RedistributeSelectedPercentRows(_weekdayRows.ToList(), proportional: true, totalTarget: 100m);
            ClearSelection(_weekdayRows);
            SetTableEdited(7, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Day-part rows are table 4.
        /// </summary>
        private void OnEqualizeDayParts()
        {
            RedistributeSelectedPercentRows(_dayPartRows.ToList(), proportional: false, totalTarget: 100m);
            ClearSelection(_dayPartRows);
            SetTableEdited(4, true);
            UpdateAllValidationTexts();
        }

        private void OnProportionalizeDayParts()
        {
            RedistributeSelectedPercentRows(_dayPartRows.ToList(), proportional: true, totalTarget: 100m);
            ClearSelection(_dayPartRows);
            SetTableEdited(4, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Each chosen channel row is normalized on its own across its enabled day-part cells. Rows
        /// are never balanced against each other.
        /// </summary>
        private void OnEqualizeChannelDayPartRows()
        {
            foreach (var row in GetSelectedMatrixRowsOrAll(_channelDayPartRows))
            {
                NormalizeMatrixRow(row, proportional: false, totalTarget: 100m);
            }
            ClearSelection(_channelDayPartRows);
            SetTableEdited(5, true);
            UpdateAllValidationTexts();
        }

        private void OnProportionalizeChannelDayPartRows()
        {
            foreach (var row in GetSelectedMatrixRowsOrAll(_channelDayPartRows))
            {
                NormalizeMatrixRow(row, proportional: true, totalTarget: 100m);
            }
            ClearSelection(_channelDayPartRows);
            SetTableEdited(5, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Spots scope works inside each interval row, splitting its cells. Any other scope
        /// redistributes the TargetPercentage values across rows instead.
        /// </summary>
        private void OnEqualizeIntervalRows()
        {
            if (_intervalActionScope == IntervalActionScope.Spots)
            {
                foreach (var row in GetSelectedMatrixRowsOrAll(_intervalSpotRows))
                {
                    NormalizeMatrixRow(row, proportional: false, totalTarget: 100m);
                }
                ClearSelection(_intervalSpotRows);
                SetTableEdited(6, true);
                UpdateAllValidationTexts();
                return;
            }

            // The row-level path: selected interval rows share what unselected rows leave of 100.
            RedistributeSelectedIntervalTargets(_intervalSpotRows.ToList(), proportional: false, totalTarget: 100m);
            ClearSelection(_intervalSpotRows);
            SetTableEdited(6, true);
            UpdateAllValidationTexts();
        }

        private void OnProportionalizeIntervalRows()
        {
            if (_intervalActionScope == IntervalActionScope.Spots)
            {
                foreach (var row in GetSelectedMatrixRowsOrAll(_intervalSpotRows))
                {
                    NormalizeMatrixRow(row, proportional: true, totalTarget: 100m);
                }
                ClearSelection(_intervalSpotRows);
                SetTableEdited(6, true);
                UpdateAllValidationTexts();
                return;
            }

            RedistributeSelectedIntervalTargets(_intervalSpotRows.ToList(), proportional: true, totalTarget: 100m);
            ClearSelection(_intervalSpotRows);
            SetTableEdited(6, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Copies each day part's percentage into the matching cell of the chosen channel rows; a
        /// cell whose column has no day part gets 0. The proportional normalize then zeroes
        /// disabled cells and rescales the rest to 100. For example, day parts 30/30/40 with the 40
        /// column disabled give 50/50. Duplicate keys in _dayPartRows would make ToDictionary
        /// throw. Unlike the equalize handlers, this one leaves the selection set.
        /// </summary>
        private void ApplyDefaultDayPartsToChannels()
        {
            Dictionary<string, decimal> defaults = _dayPartRows.ToDictionary(row => row.Key, row => row.Percentage);
            foreach (var row in GetSelectedMatrixRowsOrAll(_channelDayPartRows))
            {
                foreach (var cell in row.Cells)
                {
                    cell.Percentage = defaults.GetValueOrDefault(cell.ColumnKey);
                }
                NormalizeMatrixRow(row, proportional: true, totalTarget: 100m);
            }
            SetTableEdited(5, true);
            UpdateAllValidationTexts();
        }

        /// <summary>
        /// Disabling a column zeroes its cell in every interval row. Enabling only clears the flag,
        /// leaving the cell at 0 and its row unnormalized. Rows without that column are skipped.
        /// </summary>
        private void ToggleIntervalSpotColumn(string columnKey, bool enable)
        {
            foreach (var row in _intervalSpotRows)
            {
                var cell = row.Cells.FirstOrDefault(item => item.ColumnKey == columnKey);
                if (cell is null)
                {
                    continue;
                }

                cell.IsDisabled = !enable;
                if (!enable)
                {
                    cell.Percentage = 0m;
                }
            }
        }

        /// <summary>
        /// Locked rows are forced to 0, and if every row is locked all end at 0. Otherwise the
        /// unlocked rows become an equal split of 100 when not proportional or when they sum to 0
        /// or less, else they are scaled to 100. Selection plays no part here.
        /// </summary>
        private static void NormalizePercentRows(IList<AutoFillV2PercentRow> rows, bool proportional)
        {
            if (rows.Count == 0)
            {
                return;
            }

            var unlocked = rows.Where(row => !row.IsLockedZero).ToList();
            if (unlocked.Count == 0)
            {
                foreach (var lockedRow in rows)
                {
                    lockedRow.Percentage = 0;
                }
                return;
            }

            foreach (var lockedRow in rows.Where(row => row.IsLockedZero))
            {
                lockedRow.Percentage = 0;
            }

            decimal sum = unlocked.Sum(row => row.Percentage);
            if (sum <= 0)
            {
                SetEqualPercentages(unlocked, 100);
                return;
            }

            if (!proportional)
            {
                SetEqualPercentages(unlocked, 100);
                return;
            }

            ScalePercentages(unlocked, 100);
        }

        /// <summary>
        /// Rescales every row's TargetPercentage to total 100, with the last row taking the
        /// remainder. For example, 20 and 30 become 40 and 60. When the sum is 0 or negative, rows
        /// get an equal split instead.
        /// </summary>
        private static void NormalizeIntervalRowTargets(IList<AutoFillV2MatrixRow> rows)
        {
            if (rows.Count == 0)
            {
                return;
            }

            decimal sum = rows.Sum(row => row.TargetPercentage);
            if (sum <= 0)
            {
                decimal equal = rows.Count == 0 ? 0 : 100m / rows.Count;
                decimal totalAssigned = 0;
                for (int index = 0; index < rows.Count; index++)
                {
                    rows[index].TargetPercentage = index == rows.Count - 1 ? 100m - totalAssigned : equal;
                    totalAssigned += rows[index].TargetPercentage;
                }
                return;
            }

            decimal runningTotal = 0;
            for (int index = 0; index < rows.Count; index++)
            {
                rows[index].TargetPercentage = index == rows.Count - 1
                    ? 100m - runningTotal
                    : rows[index].TargetPercentage / sum * 100m;
                runningTotal += rows[index].TargetPercentage;
            }
        }

        /// <summary>
        /// Selected unlocked rows, or all unlocked rows when none are selected, share totalTarget
        /// minus the unselected rows' total. For example, with A=50 unselected and B=10, C=30
        /// selected, 50 remains: equal gives 25/25, proportional gives 12.5/37.5.
        /// </summary>
        private static void RedistributeSelectedPercentRows(IList<AutoFillV2PercentRow> rows, bool proportional, decimal totalTarget)
        {
            var selectedRows = rows.Where(row => row.IsSelected && !row.IsLockedZero).ToList();
            if (selectedRows.Count == 0)
            {
                selectedRows = rows.Where(row => !row.IsLockedZero).ToList();
            }

            // Locked rows are zeroed before the unselected total is taken, so their old values
            // cannot eat into the remaining target.
            foreach (var lockedRow in rows.Where(row => row.IsLockedZero))
            {
                lockedRow.Percentage = 0;
            }

            decimal unselectedTotal = rows.Except(selectedRows).Sum(row => row.Percentage);
            // When unselected rows already exceed the target, the remainder clamps to 0. Selected
            // rows then get 0 and the table stays above the target.
            decimal remainingTarget = Math.Max(0m, totalTarget - unselectedTotal);
            if (!proportional)
            {
                SetEqualPercentages(selectedRows, remainingTarget);
                return;
            }

            decimal selectedTotal = selectedRows.Sum(row => row.Percentage);
            if (selectedTotal <= 0)
            {
                SetEqualPercentages(selectedRows, remainingTarget);
                return;
            }

            ScalePercentages(selectedRows, remainingTarget);
        }

        /// <summary>
        /// Like the percent-row version but without locked rows. After assigning,
        /// NormalizeIntervalRowTargets rescales all rows to 100, whatever totalTarget was. So if
        /// unselected rows hold 120, the selected rows get 0 and the final pass scales everything
        /// back to 100.
        /// </summary>
        private static void RedistributeSelectedIntervalTargets(IList<AutoFillV2MatrixRow> rows, bool proportional, decimal totalTarget)
        {
            var selectedRows = rows.Where(row => row.IsSelected).ToList();
            if (selectedRows.Count == 0)
            {
                selectedRows = rows.ToList();
            }

            decimal unselectedTotal = rows.Except(selectedRows).Sum(row => row.TargetPercentage);
            decimal remainingTarget = Math.Max(0m, totalTarget - unselectedTotal);
            if (!proportional)
            {
                decimal equal = selectedRows.Count == 0 ? 0m : remainingTarget / selectedRows.Count;
                foreach (var row in selectedRows)
                {
                    row.TargetPercentage = equal;
                }
                NormalizeIntervalRowTargets(rows);
                return;
            }

            decimal selectedTotal = selectedRows.Sum(row => row.TargetPercentage);
            if (selectedTotal <= 0)
            {
                decimal equal = selectedRows.Count == 0 ? 0m : remainingTarget / selectedRows.Count;
                foreach (var row in selectedRows)
                {
                    row.TargetPercentage = equal;
                }
                NormalizeIntervalRowTargets(rows);
                return;
            }

            foreach (var row in selectedRows)
            {
                // This scaling leaves any rounding error in place; the normalize pass below
                // corrects the total.
                row.TargetPercentage = row.TargetPercentage / selectedTotal * remainingTarget;
            }
            NormalizeIntervalRowTargets(rows);
        }

        /// <summary>
        /// Overload for percent rows; the handlers call it after every redistribution.
        /// </summary>
        private static void ClearSelection(IEnumerable<AutoFillV2PercentRow> rows)
        {
            foreach (var row in rows)
            {
                row.IsSelected = false;
            }
        }

        /// <summary>
        /// Overload for matrix rows.
        /// </summary>
        private static void ClearSelection(IEnumerable<AutoFillV2MatrixRow> rows)
        {
            foreach (var row in rows)
            {
                row.IsSelected = false;
            }
        }

        /// <summary>
        /// Each row gets totalTarget divided by the row count, and the last row gets totalTarget
        /// minus what was already assigned. This way a split like 100 across 3 rows sums exactly to
        /// totalTarget despite decimal rounding.
        /// </summary>
        private static void SetEqualPercentages(IList<AutoFillV2PercentRow> rows, decimal totalTarget)
        {
            if (rows.Count == 0)
            {
                return;
            }

            decimal totalAssigned = 0;
            decimal equal = totalTarget / rows.Count;
            for (int index = 0; index < rows.Count; index++)
            {
                rows[index].Percentage = index == rows.Count - 1 ? totalTarget - totalAssigned : equal;
                totalAssigned += rows[index].Percentage;
            }
        }

        /// <summary>
        /// Keeps relative sizes: 10, 30, 60 scaled to 50 become 5, 15, and 50 − 20 = 30. A sum of 0
        /// or less falls back to an equal split, because dividing by it is impossible.
        /// </summary>
        private static void ScalePercentages(IList<AutoFillV2PercentRow> rows, decimal totalTarget)
        {
            if (rows.Count == 0)
            {
                return;
            }

            decimal sum = rows.Sum(row => row.Percentage);
            if (sum <= 0)
            {
                SetEqualPercentages(rows, totalTarget);
                return;
            }

            decimal runningTotal = 0;
            for (int index = 0; index < rows.Count; index++)
            {
                rows[index].Percentage = index == rows.Count - 1
                    ? totalTarget - runningTotal
                    : rows[index].Percentage / sum * totalTarget;
                runningTotal += rows[index].Percentage;
            }
        }

        /// <summary>
        /// Cell counterpart of SetEqualPercentages, with the same rule that the last cell absorbs
        /// the remainder.
        /// </summary>
        private static void SetEqualCellPercentages(IList<AutoFillV2MatrixCell> cells, decimal totalTarget)
        {
            if (cells.Count == 0)
            {
                return;
            }

            decimal totalAssigned = 0;
            decimal equal = totalTarget / cells.Count;
            for (int index = 0; index < cells.Count; index++)
            {
                cells[index].Percentage = index == cells.Count - 1 ? totalTarget - totalAssigned : equal;
                totalAssigned += cells[index].Percentage;
            }
        }

        /// <summary>
        /// Disabled cells are zeroed before the enabled check, so a row whose cells are all
        /// disabled ends up all zero. Enabled cells are split equally or scaled to totalTarget; the
        /// last cell takes the remainder.
        /// </summary>
        private static void NormalizeMatrixRow(AutoFillV2MatrixRow row, bool proportional, decimal totalTarget)
        {
            if (row.Cells.Count == 0)
            {
                return;
            }

            var enabledCells = row.Cells.Where(cell => !cell.IsDisabled).ToList();
            foreach (var disabledCell in row.Cells.Where(cell => cell.IsDisabled))
            {
                disabledCell.Percentage = 0;
            }

            if (enabledCells.Count == 0)
            {
                return;
            }

            if (!proportional)
            {
                SetEqualCellPercentages(enabledCells, totalTarget);
                return;
            }

            decimal sum = enabledCells.Sum(cell => cell.Percentage);
            if (sum <= 0)
            {
                SetEqualCellPercentages(enabledCells, totalTarget);
                return;
            }

            decimal runningTotal = 0;
            for (int index = 0; index < enabledCells.Count; index++)
            {
                AutoFillV2MatrixCell cell = enabledCells[index];
                cell.Percentage = index == enabledCells.Count - 1
                    ? totalTarget - runningTotal
                    : cell.Percentage / sum * totalTarget;
                runningTotal += cell.Percentage;
            }
        }

        /// <summary>
        /// An empty selection means the whole collection, so the actions work on everything when
        /// the user selects nothing.
        /// </summary>
        private static List<AutoFillV2MatrixRow> GetSelectedMatrixRowsOrAll(IEnumerable<AutoFillV2MatrixRow> rows)
        {
            var selectedRows = rows.Where(row => row.IsSelected).ToList();
            return selectedRows.Count > 0 ? selectedRows : rows.ToList();
        }

        /// <summary>
        /// A channel's overall share is its group's percentage times its own percentage within the
        /// group, divided by 100. For example, group 40 and channel 25 give 10. A channel whose
        /// GroupKey matches no group gets 0, and a repeated channel Key keeps the last value.
        /// </summary>
        private Dictionary<string, decimal> GetOverallChannelTargets()
        {
            Dictionary<string, decimal> result = new();
            foreach (var channelRow in _channelRows)
            {
                var group = _groupRows.FirstOrDefault(item => item.Key == channelRow.GroupKey);
                decimal groupPercent = group?.Percentage ?? 0m;
                result[channelRow.Key] = (groupPercent * channelRow.Percentage) / 100m;
            }

            return result;
        }

        /// <summary>
        /// When the channel-percentage option is off, the shares come from the current stats'
        /// channel values. They fall back to the configured targets when GetPercentages yields
        /// nothing.
        /// </summary>
        private Dictionary<string, decimal> GetEffectiveChannelTargetPercentages(AutoFillV2Stats currentStats)
        {
            if (_useChannelPercentages)
            {
                return GetOverallChannelTargets();
            }

            Dictionary<string, decimal> result = GetPercentages(currentStats.ChannelValues);
            return result.Count > 0 ? result : GetOverallChannelTargets();
        }

        /// <summary>
        /// Absolute target per channel and day-part cell equals desiredTotal times the channel
        /// share divided by 100, times the cell percentage divided by 100. For example, 200 with a
        /// share of 10 gives 20, and a 30% cell then gives 6. Channels absent from the shares get
        /// 0.
        /// </summary>
        private Dictionary<string, decimal> GetChannelDayPartTargets(AutoFillV2Stats currentStats, decimal desiredTotal)
        {
            Dictionary<string, decimal> result = new();
            var effectiveChannelTargets = GetEffectiveChannelTargetPercentages(currentStats);
            foreach (var row in _channelDayPartRows)
            {
                decimal channelTarget = (desiredTotal * effectiveChannelTargets.GetValueOrDefault(row.Key)) / 100m;
                foreach (var cell in row.Cells)
                {
                    result[MakeMatrixKey(row.Key, cell.ColumnKey)] = (channelTarget * cell.Percentage) / 100m;
                }
            }

            return result;
        }

        /// <summary>
        /// Each interval's amount is desiredTotal times its TargetPercentage divided by 100, split
        /// by cell percentage. Only the first character of ColumnKey goes into the key, so columns
        /// sharing that character land on one key, and the later cell overwrites the earlier.
        /// </summary>
        private Dictionary<string, decimal> GetIntervalSpotTargets(decimal desiredTotal)
        {
            Dictionary<string, decimal> result = new();
            foreach (var row in _intervalSpotRows)
            {
                decimal intervalTarget = (desiredTotal * row.TargetPercentage) / 100m;
                foreach (var cell in row.Cells)
                {
                    result[MakeIntervalSpotKey(row.Key, cell.ColumnKey[0])] = (intervalTarget * cell.Percentage) / 100m;
                }
            }

            return result;
        }

        /// <summary>
        /// The update closure is stored in _numericSummaryUpdates and also run once immediately, so
        /// the block shows a value at once and can be recomputed later. Text turns red only when a
        /// highlight predicate is given and returns true.
        /// </summary>
        private TextBlock CreateNumericSummary(Func<decimal> getValue, Func<bool> shouldHighlight = null)
        {
            TextBlock block = CreateReadOnlyTextBlock(string.Empty, false, true);

            void UpdateSummary()
            {
                block.Text = FormatNumber(getValue());
                block.Foreground = shouldHighlight is not null && shouldHighlight()
                    ? Brushes.Red
                    : Brushes.Black;
            }

            _numericSummaryUpdates.Add(UpdateSummary);
            UpdateSummary();
            return block;
        }
    }
}
