/*
 * Keeps the settings of an autofill window: percentage target tables numbered 2 to 7, each with an
 * on/off flag, a metric, a strictness and an edited flag. It scores a candidate bundle of
 * assignments against the enabled tables by adding the bundle to running statistics, summing
 * penalties and then removing it again. Weekday percentages are spread onto the editable dates,
 * and from those dates onto per-channel date targets. The weekday rows must exist before date rows
 * can be built, because the rebuild does nothing while they are empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    /// <summary>
    /// Seven rows keyed by the invariant integer of DayOfWeek; they are the source that the
    /// per-date rows in _dayRows are rebuilt from.
    /// </summary>
    private readonly ObservableCollection<AutoFillV2PercentRow> _weekdayRows = new();
    private readonly List<ChannelDTO> _selectedChannels = new();
    private readonly List<MediaPlanTuple> _selectedTuples = new();
    /// <summary>
    /// Only the terms marked editable contribute dates to the date tables.
    /// </summary>
    private readonly List<AutoFillV2ScopedTerm> _scopedTerms = new();
    private readonly Random _random = new();
    private readonly ObservableCollection<AutoFillV2PercentRow> _groupRows = new();
    private readonly ObservableCollection<AutoFillV2PercentRow> _channelRows = new();
    private readonly ObservableCollection<AutoFillV2PercentRow> _dayRows = new();
    private readonly ObservableCollection<AutoFillV2PercentRow> _dayPartRows = new();
    private readonly ObservableCollection<AutoFillV2MatrixRow> _channelDayPartRows = new();
    private readonly ObservableCollection<AutoFillV2MatrixRow> _intervalSpotRows = new();
    private readonly List<DayPartDTO> _scopeDayParts = new();
    private readonly List<SpotDTO> _scopeSpots = new();
    private readonly HashSet<DayOfWeek> _visibleDaysFilter = new();
    private readonly HashSet<int> _selectedTermIndices = new();
    private readonly Dictionary<string, string> _intervalLabels = new();
    private readonly Dictionary<string, bool> _advancedStates = new();
    private readonly Dictionary<int, bool> _collapsedSectionStates = new();
    /// <summary>
    /// Metric per table number 2 to 7; table 7 defaults to Insertations, the others follow the goal
    /// metric.
    /// </summary>
    private readonly Dictionary<int, AutoFillV2MetricType> _tableMetrics = new();
    private readonly Dictionary<int, bool> _tableEditedStates = new();
    /// <summary>
    /// Strictness levels passed to AutoFillV2SelectionPolicy.PercentagePenalty for the matching
    /// table when scoring.
    /// </summary>
    private int _groupStrictness = 5;
    private int _channelStrictness = 5;
    private int _dayStrictness = 5;
    private int _dayPartStrictness = 5;
    private int _channelDayPartStrictness = 5;
    private int _intervalSpotStrictness = 5;
    private int _dispersionLevel = 5;
    private bool _ignoreZeroMajorityPrograms = true;
    private bool _ignoreNoDataPrograms = true;
    private bool _ignoreNotEmittingPrograms = true;
    private decimal _ignoreAmrBelowValue = 0.01m;
    /// <summary>
    /// Flags enabling each table, mapped to table numbers by IsTableInUse; table 7 is the day
    /// table, not table 4.
    /// </summary>
    private bool _useGroupPercentages = true;
    private bool _useChannelPercentages = true;
    private bool _useDayPercentages = true;
    private bool _useDayPartPercentages = true;
    private bool _useChannelDayPartPercentages = true;
    private bool _useIntervalSpotPercentages = true;
    private AutoFillV2Stats _currentStats = new();
    private AutoFillV2Stats _proposedStats = new();
    private readonly Dictionary<string, TextBlock> _channelValidationBlocks = new();
    private readonly List<Action> _numericSummaryUpdates = new();

    /// <summary>
    /// The draft is saved on Closed, which WPF raises only when Closing was not cancelled.
    /// </summary>
    public AutoFillV2Window()
    {
        InitializeComponent();
        // Any change to the overwrite option invalidates a calculated proposal.
        chkOverwrite.Checked += (_, __) => ResetProposalState();
        chkOverwrite.Unchecked += (_, __) => ResetProposalState();
        ResetSectionDefaults();
        Closed += (_, __) => SaveAutofillDraft();
        Closing += OnCalculationWindowClosing;
    }

    public AutoFillV2Proposal? AcceptedProposal { get; private set; }

    /// <summary>
    /// Starts every table disabled, collapsed and unedited, and takes whatever goal metric is
    /// current at the time of the call.
    /// </summary>
    private void ResetSectionDefaults()
    {
        _useGroupPercentages = false;
        _useChannelPercentages = false;
        _useDayPercentages = false;
        _useDayPartPercentages = false;
        _useChannelDayPartPercentages = false;
        _useIntervalSpotPercentages = false;

        foreach (var tableNumber in new[] { 2, 3, 4, 5, 6, 7 })
        {
            _tableMetrics[tableNumber] = tableNumber == 7 ? AutoFillV2MetricType.Insertations : _metricType;
            _collapsedSectionStates[tableNumber] = true;
            _tableEditedStates[tableNumber] = false;
        }
    }

    /// <summary>
    /// A table with no stored metric falls back to the goal metric.
    /// </summary>
    private AutoFillV2MetricType GetTableMetric(int tableNumber) =>
        _tableMetrics.TryGetValue(tableNumber, out var metric) ? metric : _metricType;

    private void SyncTableMetricsFromGoalMetric()
    {
        foreach (var tableNumber in new[] { 2, 3, 4, 5, 6, 7 })
        {
            _tableMetrics[tableNumber] = tableNumber == 7 ? AutoFillV2MetricType.Insertations : _metricType;
        }
    }

    /// <summary>
    /// Stores the new goal metric and its goal value and refreshes the statistics. Only tables that
    /// are not in use are moved to the new metric, and of those only the unedited ones have their
    /// rows rebuilt. Enabled tables keep the metric the user picked.
    /// </summary>
    private void ApplyGoalMetricChange(AutoFillV2MetricType metricType)
    {
        _metricType = metricType;
        _desiredValue = GetGoalValueForMetric(_metricType);
        _currentStats = BuildCurrentStats();
        // Proposed statistics stay empty until a proposal has been accepted.
        _proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(_metricType);

        foreach (var tableNumber in new[] { 2, 3, 4, 5, 6, 7 })
        {
            if (!IsTableInUse(tableNumber))
            {
                _tableMetrics[tableNumber] = tableNumber == 7 ? AutoFillV2MetricType.Insertations : _metricType;
                // An edited but disabled table gets the new metric key while its percentages are
                // left untouched.
                if (!IsTableEdited(tableNumber))
                {
                    ReinitializeTableForMetric(tableNumber);
                }
            }
        }
    }

    private bool IsTableEdited(int tableNumber) => _tableEditedStates.GetValueOrDefault(tableNumber);

    /// <summary>
    /// Marking table 7 edited regenerates the per-date rows from the weekday percentages. This
    /// keeps the date targets in step with the weekday table. Every table edit makes a shown
    /// proposal stale, so Accept is blocked until Calculate runs again.
    /// </summary>
    private void SetTableEdited(int tableNumber, bool isEdited = true)
    {
        _tableEditedStates[tableNumber] = isEdited;
        MarkProposalDirty();
        if (tableNumber == 7)
        {
            RebuildDateTargetsFromWeekdays();
        }
    }

    private bool IsTableInUse(int tableNumber) => tableNumber switch
    {
        2 => _useGroupPercentages,
        3 => _useChannelPercentages,
        4 => _useDayPartPercentages,
        5 => _useChannelDayPartPercentages,
        6 => _useIntervalSpotPercentages,
        7 => _useDayPercentages,
        _ => false
    };

    /// <summary>
    /// Rebuilds a table's rows and the unedited tables nested under it. Scoring measures channels
    /// within their group and channel/day-part cells within their channel, so a change to groups
    /// (2) or day parts (4) cascades to channels (3) and the matrix (5).
    /// </summary>
    private void ReinitializeTableForMetric(int tableNumber)
    {
        _currentStats = BuildCurrentStats();
        _proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(_metricType);
        switch (tableNumber)
        {
            case 2:
                InitializeGroupRows();
                if (!IsTableEdited(3)) InitializeChannelRows();
                if (!IsTableEdited(5)) InitializeChannelDayPartRows();
                break;
            case 3:
                InitializeChannelRows();
                if (!IsTableEdited(5)) InitializeChannelDayPartRows();
                break;
            case 4:
                InitializeDayPartRows();
                if (!IsTableEdited(5)) InitializeChannelDayPartRows();
                break;
            case 5:
                InitializeChannelDayPartRows();
                break;
            case 6:
                InitializeIntervalSpotRows();
                break;
            case 7:
                InitializeDayRows();
                break;
        }
    }

    /// <summary>
    /// Temporarily adds every assignment of the bundle to the statistics of each metric, then sums
    /// the penalties of all enabled tables. The finally block subtracts the bundle again, so the
    /// shared statistics come back unchanged even when scoring throws.
    /// </summary>
    private decimal ScoreCandidateDistribution(Dictionary<AutoFillV2MetricType, AutoFillV2Stats> stats, List<AutoFillV2Assignment> bundle,
        Dictionary<string, List<AutoFillV2PercentRow>> channelDateTargets)
    {
        // Turns value into a percentage of total before the penalty; for example 30 of 120 gives
        // 25 and is compared with the target. An empty or negative total costs nothing.
        decimal RowLoss(decimal value, decimal total, decimal target, AutoFillV2ConstraintDirection direction, int strictness)
        {
            if (total <= 0m) return 0m;
            return AutoFillV2SelectionPolicy.PercentagePenalty(value / total * 100m, target, direction, strictness);
        }

        // Measures a child row within its parent and scales the loss by the square of the parent's
        // share. For example, a parent of 50 in a total of 200 gives weight 0.25, so its children
        // count with a factor of 0.0625.
        decimal ConditionalLoss(decimal value, decimal parentTotal, decimal total, decimal target, AutoFillV2ConstraintDirection direction, int strictness)
        {
            if (parentTotal <= 0m || total <= 0m) return 0m;
            var weight = parentTotal / total;
            return weight * weight * RowLoss(value, parentTotal, target, direction, strictness);
        }

        // Returning here skips the add/remove cycle, so the statistics are never touched when no
        // table is enabled.
        if (!HasEnabledPercentageTargets())
        {
            return 0m;
        }

        // Adding with factor 1 must be mirrored exactly by the -1 pass in the finally block.
        foreach (var assignment in bundle)
        {
            foreach (var metricType in stats.Keys)
            {
                AddAssignmentToStatsIterative(stats[metricType], assignment, metricType, 1m);
            }
        }

        try
        {
            var penalty = 0m;
            if (_useGroupPercentages)
            {
                var groupStats = stats[GetTableMetric(2)];
                foreach (var row in _groupRows)
                {
                    penalty += RowLoss(groupStats.GroupValues.GetValueOrDefault(row.Key), groupStats.TotalValue, row.Percentage, row.Direction, _groupStrictness);
                }
            }

            if (_useChannelPercentages)
            {
                var channelStats = stats[GetTableMetric(3)];
                foreach (var row in _channelRows)
                {
                    // A channel's share is taken within its group; a null group key is looked up
                    // as the empty string.
                    penalty += ConditionalLoss(
                        channelStats.ChannelValues.GetValueOrDefault(row.Key),
                        channelStats.GroupValues.GetValueOrDefault(row.GroupKey ?? string.Empty),
                        channelStats.TotalValue,
                        row.Percentage,
                        row.Direction,
                        _channelStrictness);
                }
            }

            if (_useDayPartPercentages)
            {
                var dayPartStats = stats[GetTableMetric(4)];
                foreach (var row in _dayPartRows)
                {
                    penalty += RowLoss(dayPartStats.DayPartValues.GetValueOrDefault(row.Key), dayPartStats.TotalValue, row.Percentage, row.Direction, _dayPartStrictness);
                }
            }

            if (_useChannelDayPartPercentages)
            {
                var matrixStats = stats[GetTableMetric(5)];
                foreach (var row in _channelDayPartRows)
                {
                    foreach (var cell in row.Cells)
                    {
                        var matrixKey = MakeMatrixKey(row.Key, cell.ColumnKey);
                        penalty += ConditionalLoss(
                            matrixStats.ChannelDayPartValues.GetValueOrDefault(matrixKey),
                            matrixStats.ChannelValues.GetValueOrDefault(row.Key),
                            matrixStats.TotalValue,
                            cell.Percentage,
                            row.Direction,
                            _channelDayPartStrictness);
                    }
                }
            }

            if (_useIntervalSpotPercentages)
            {
                var matrixStats = stats[GetTableMetric(6)];
                foreach (var row in _intervalSpotRows)
                {
                    // The interval row is scored against the overall total. Its spot cells are
                    // then scored within the interval, but only when the interval's target is
                    // positive.
                    penalty += RowLoss(matrixStats.IntervalValues.GetValueOrDefault(row.Key), matrixStats.TotalValue, row.TargetPercentage, row.Direction, _intervalSpotStrictness);
                    if (row.TargetPercentage <= 0m) continue;

                    foreach (var cell in row.Cells)
                    {
                        var matrixKey = MakeMatrixKey(row.Key, cell.ColumnKey);
                        penalty += ConditionalLoss(
                            matrixStats.IntervalSpotValues.GetValueOrDefault(matrixKey),
                            matrixStats.IntervalValues.GetValueOrDefault(row.Key),
                            matrixStats.TotalValue,
                            cell.Percentage,
                            row.Direction,
                            _intervalSpotStrictness);
                    }
                }
            }

            // With daily insertion scheduling, each date is scored against the sum over the date
            // rows rather than TotalValue. Otherwise the per-channel date targets are scored,
            // followed by a light check of the overall date mix.
            if (UseDailyInsertionScheduling())
            {
                var values = stats[GetTableMetric(7)];
                var totalDays = _dayRows.Sum(row => values.DayValues.GetValueOrDefault(row.Key));
                foreach (var row in _dayRows)
                {
                    penalty += RowLoss(values.DayValues.GetValueOrDefault(row.Key), totalDays, row.Percentage, row.Direction, _dayStrictness);
                }
            }
            else if (_useDayPercentages)
            {
                var values = stats[GetTableMetric(7)];
                // Sum of the channel/date values over every channel that has date targets; this is
                // the grand total for the conditional losses below.
                var totalDays = channelDateTargets.Values.Sum(rows => rows.Sum(row => values.ChannelDateValues.GetValueOrDefault(row.Key)));
                foreach (var rows in channelDateTargets.Values)
                {
                    var channelTotal = rows.Sum(row => values.ChannelDateValues.GetValueOrDefault(row.Key));
                    foreach (var row in rows)
                    {
                        // Per-channel date shares carry four times the normal weight.
                        penalty += 4m * ConditionalLoss(
                            values.ChannelDateValues.GetValueOrDefault(row.Key),
                            channelTotal,
                            totalDays,
                            row.Percentage,
                            row.Direction,
                            _dayStrictness);
                    }
                }

                // Builds the per-date value implied by each channel's total and its date
                // percentages; row.Name carries the date key set in BuildChannelDateTargets. For
                // example, a channel total of 40 with a 25% date row adds 10 to that date.
                var actualByDate = _dayRows.ToDictionary(row => row.Key, _ => 0m);
                foreach (var channelRows in channelDateTargets)
                {
                    var total = channelRows.Value.Sum(row => values.ChannelDateValues.GetValueOrDefault(row.Key));
                    foreach (var row in channelRows.Value)
                    {
                        actualByDate[row.Name] += total * row.Percentage / 100m;
                    }
                }

                // This guard avoids dividing by zero when no channel/date value exists yet.
                if (totalDays > 0m)
                {
                    foreach (var row in _dayRows)
                    {
                        // At one tenth of the weight, pulls each date toward the mix implied by
                        // the channel targets rather than toward the raw date percentage.
                        penalty += 0.1m * RowLoss(
                            values.DayValues.GetValueOrDefault(row.Key),
                            totalDays,
                            actualByDate[row.Key] / totalDays * 100m,
                            row.Direction,
                            _dayStrictness);
                    }
                }
            }

            return penalty;
        }
        finally
        {
            foreach (var assignment in bundle)
            {
                foreach (var metricType in stats.Keys)
                {
                    AddAssignmentToStatsIterative(stats[metricType], assignment, metricType, -1m);
                }
            }
        }
    }

    /// <summary>
    /// Sunday maps to "0" through Saturday to "6", independent of culture.
    /// </summary>
    private static string GetWeekdayKey(DayOfWeek day) =>
        ((int)day).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Distinct dates of the editable terms, in ascending order.
    /// </summary>
    private List<DateOnly> GetEditableAutofillDates() => _scopedTerms
        .Where(term => term.IsEditable)
        .Select(term => term.Date)
        .Distinct()
        .OrderBy(date => date)
        .ToList();

    /// <summary>
    /// Creates Monday-first rows, each with an even share of 100/7 (about 14.29) and Flexible
    /// direction and a day name in the current culture, then derives the date rows from them.
    /// </summary>
    private void InitializeWeekdayRows()
    {
        _weekdayRows.Clear();
        foreach (var day in new[]
        {
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday,
            DayOfWeek.Saturday,
            DayOfWeek.Sunday
        })
        {
            _weekdayRows.Add(new AutoFillV2PercentRow
            {
                Key = GetWeekdayKey(day),
                Name = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(day),
                Percentage = 100m / 7m,
                Direction = AutoFillV2ConstraintDirection.Flexible
            });
        }

        RebuildDateTargetsFromWeekdays();
    }

    /// <summary>
    /// Weights each editable date by its weekday's percentage and normalizes over all dates, so the
    /// date rows sum to 100. For example, with Monday at 20, Tuesday at 10 and dates Mon, Mon, Tue,
    /// the total weight is 50, each Monday gets 40% and the Tuesday 20%.
    /// </summary>
    private void RebuildDateTargetsFromWeekdays()
    {
        // Before the weekday rows are initialized, the existing date rows are left as they are.
        if (_weekdayRows.Count == 0) return;
        var dates = GetEditableAutofillDates();
        var weekdays = _weekdayRows.ToDictionary(row => row.Key);

        decimal Weight(DateOnly date) =>
            weekdays.TryGetValue(GetWeekdayKey(date.DayOfWeek), out var weekday) ? weekday.Percentage : 0m;

        // When every date's weekday has 0%, each date row gets 0% instead of a division by zero.
        var totalWeight = dates.Sum(date => Weight(date));
        _dayRows.Clear();
        foreach (var date in dates)
        {
            // Each date row inherits the direction of its weekday row, or Flexible if the weekday
            // is not found.
            weekdays.TryGetValue(GetWeekdayKey(date.DayOfWeek), out var row);
            _dayRows.Add(new AutoFillV2PercentRow
            {
                Key = GetDayKey(date),
                Name = date.ToString("ddd dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
                Percentage = totalWeight > 0m ? 100m * Weight(date) / totalWeight : 0m,
                Direction = row?.Direction ?? AutoFillV2ConstraintDirection.Flexible
            });
        }
    }

    /// <summary>
    /// Rolls per-date values up to weekday keys, counting only editable dates; a date missing from
    /// dateValues adds 0.
    /// </summary>
    private Dictionary<string, decimal> GetWeekdayTotals(Dictionary<string, decimal> dateValues)
    {
        var totals = _weekdayRows.ToDictionary(row => row.Key, _ => 0m);
        foreach (var date in GetEditableAutofillDates())
        {
            var key = GetWeekdayKey(date.DayOfWeek);
            totals[key] += dateValues.GetValueOrDefault(GetDayKey(date));
        }

        return totals;
    }

    /// <summary>
    /// Builds, per channel, date targets renormalized over the dates that channel can actually use.
    /// Usable terms are candidates that do not break the hard-zero rule plus editable existing
    /// assignments. Returns an empty map when the day table is off.
    /// </summary>
    private Dictionary<string, List<AutoFillV2PercentRow>> BuildChannelDateTargets(
        IEnumerable<AutoFillV2Candidate> candidates,
        IEnumerable<AutoFillV2Assignment> existing)
    {
        var result = new Dictionary<string, List<AutoFillV2PercentRow>>();
        if (!_useDayPercentages) return result;
        var dateRows = _dayRows.ToDictionary(row => row.Key);

        var terms = candidates
            .Where(candidate => !ViolatesHardZeroRule(candidate.ScopedTerm, candidate.Spotcode))
            .Select(candidate => candidate.ScopedTerm)
            .Concat(existing.Where(assignment => assignment.ScopedTerm.IsEditable).Select(assignment => assignment.ScopedTerm));

        foreach (var channel in terms.GroupBy(term => term.ChannelKey))
        {
            var rows = channel
                .Select(term => GetDayKey(term.Date))
                .Distinct()
                .Where(dateRows.ContainsKey)
                .Select(key => dateRows[key])
                .ToList();
            // For example, dates at 20% and 30% become 40% and 60% within the channel; a channel
            // whose dates all sum to 0 gets no targets.
            var weight = rows.Sum(row => row.Percentage);
            if (weight <= 0m) continue;

            // The key joins channel and date so it matches ChannelDateValues, and Name keeps the
            // plain date key for the per-date rollup in scoring.
            result[channel.Key] = rows.Select(row => new AutoFillV2PercentRow
            {
                Key = MakeMatrixKey(channel.Key, row.Key),
                Name = row.Key,
                Percentage = row.Percentage / weight * 100m,
                Direction = row.Direction
            }).ToList();
        }

        return result;
    }

    /// <summary>
    /// Copies of the weekday rows whose percentages are the current date percentages summed back
    /// per weekday, which shows how the date table actually spreads across weekdays.
    /// </summary>
    private ObservableCollection<AutoFillV2PercentRow> CreateWeekdayComparisonRows()
    {
        var dateTotals = _dayRows.ToDictionary(row => row.Key, row => row.Percentage);
        var weekdayTotals = GetWeekdayTotals(dateTotals);
        return new ObservableCollection<AutoFillV2PercentRow>(_weekdayRows.Select(row => new AutoFillV2PercentRow
        {
            Key = row.Key,
            Name = row.Name,
            Percentage = weekdayTotals.GetValueOrDefault(row.Key),
            Direction = row.Direction
        }));
    }

    /// <summary>
    /// Checks in order: no negative weekday percentage, a weekday total near 100, then at least one
    /// positive date row. An empty string means valid.
    /// </summary>
    private string GetWeekdayValidationMessage()
    {
        if (_weekdayRows.Any(row => row.Percentage < 0m)) return "Table: Set Percentage Per Days. Weekday percentages cannot be negative.";
        // False when there are no editable dates or every date falls on a weekday at 0%.
        var positiveDates = _dayRows.Any(row => row.Percentage > 0m);
        var totalPositiveTargets = _weekdayRows.Sum(row => row.Percentage);
        if (!IsNear(totalPositiveTargets, 100m)) return TableValidationText.Days(totalPositiveTargets);
        if (!positiveDates) return "Table: Set Percentage Per Days. No eligible date has a positive weekday percentage.";
        return string.Empty;
    }
}
