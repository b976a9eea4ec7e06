/*
 * Scores how well a set of spot assignments fits the campaign goal and the enabled percentage
 * tables, and supplies current-versus-proposed figures for those tables. CalculateStats sums one
 * metric of the assignments into per-dimension dictionaries. ScoreStats takes one such stats
 * object per metric and adds a goal gap, target gaps, averaged percentage gaps and tolerance
 * penalties into a single decimal, so a closer fit gives a smaller number. ViolatesHardZeroRule
 * screens a single scoped term and spotcode against zero-share rows. The mirror getters build
 * current and, when a proposal is accepted, proposed stats for each table's metric and return
 * per-row or per-cell shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window
{
    /// <summary>
    /// Returns true as soon as any enabled table gives this term's row or cell a share of zero or
    /// less. Tables that are switched off are never consulted.
    /// </summary>
    private bool ViolatesHardZeroRule(AutoFillV2ScopedTerm scopedTerm, char spotcode)
    {
        var dayKey = GetDayKey(scopedTerm.Date);
        var intervalKey = GetIntervalKey(scopedTerm.Date, _intervalMode);

        if (_useGroupPercentages)
        {
            var row = _groupRows.FirstOrDefault(row => row.Key == scopedTerm.GroupKey);
            // The lifted comparison is false when no row matches, so a key missing from the table
            // does not block the term.
            if (row?.Percentage <= 0m) return true;
        }

        if (_useChannelPercentages)
        {
            var row = _channelRows.FirstOrDefault(row => row.Key == scopedTerm.ChannelKey);
            if (row?.Percentage <= 0m) return true;
        }

        if (_useDayPercentages)
        {
            var row = _dayRows.FirstOrDefault(row => row.Key == dayKey);
            if (row?.Percentage <= 0m) return true;
        }

        if (_useDayPartPercentages)
        {
            var row = _dayPartRows.FirstOrDefault(row => row.Key == scopedTerm.DayPartKey);
            if (row?.Percentage <= 0m) return true;
        }

        if (_useChannelDayPartPercentages)
        {
            // The channel-by-day-part matrix is found by channel, then the cell by day part. A
            // missing row or cell yields null and does not block.
            var row = _channelDayPartRows.FirstOrDefault(row => row.Key == scopedTerm.ChannelKey);
            var cell = row?.Cells.FirstOrDefault(cell => cell.ColumnKey == scopedTerm.DayPartKey);
            if (cell?.Percentage <= 0m) return true;
        }

        if (_useIntervalSpotPercentages)
        {
            var row = _intervalSpotRows.FirstOrDefault(row => row.Key == intervalKey);
            if (row != null)
            {
                // A zero interval target blocks every spotcode in that interval. Otherwise only
                // the spotcode's own cell is checked, and it blocks when disabled or zero.
                if (row.TargetPercentage <= 0m) return true;

                // Columns are matched by the spotcode character turned into a one-character
                // string.
                var cell = row.Cells.FirstOrDefault(cell => cell.ColumnKey == spotcode.ToString());
                if (cell != null && (cell.IsDisabled || cell.Percentage <= 0m)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each assignment's value for the given metric is added once to the total and once to every
    /// dimension dictionary. For example, two assignments on the same channel worth 3 and 5 leave
    /// ChannelValues for that channel at 8 and add 8 to TotalValue.
    /// </summary>
    private AutoFillV2Stats CalculateStats(IEnumerable<AutoFillV2Assignment> assignments, AutoFillV2IntervalMode intervalMode, AutoFillV2MetricType metricType)
    {
        var stats = new AutoFillV2Stats();

        foreach (var assignment in assignments)
        {
            var value = assignment.Metrics.GetValue(metricType);
            var intervalKey = GetIntervalKey(assignment.ScopedTerm.Date, intervalMode);

            stats.TotalValue += value;
            AddToDictionary(stats.GroupValues, assignment.ScopedTerm.GroupKey, value);
            AddToDictionary(stats.ChannelValues, assignment.ScopedTerm.ChannelKey, value);
            AddToDictionary(stats.DayValues, GetDayKey(assignment.ScopedTerm.Date), value);
            AddToDictionary(stats.ChannelDateValues, MakeMatrixKey(assignment.ScopedTerm.ChannelKey, GetDayKey(assignment.ScopedTerm.Date)), value);
            AddToDictionary(stats.DayPartValues, assignment.ScopedTerm.DayPartKey, value);
            AddToDictionary(stats.ChannelDayPartValues, MakeMatrixKey(assignment.ScopedTerm.ChannelKey, assignment.ScopedTerm.DayPartKey), value);
            AddToDictionary(stats.IntervalValues, intervalKey, value);
            AddToDictionary(stats.SpotValues, assignment.Spotcode.ToString(), value);
            // GetIntervalSpotPercentages recovers the interval key by cutting this key at its last
            // '|', so the part before that separator must equal the interval key used in
            // IntervalValues.
            AddToDictionary(stats.IntervalSpotValues, MakeIntervalSpotKey(intervalKey, assignment.Spotcode), value);
        }

        return stats;
    }

    /// <summary>
    /// The first value for a key creates the entry, and later values for the same key are added to
    /// it.
    /// </summary>
    private static void AddToDictionary(IDictionary<string, decimal> dict, string key, decimal value)
    {
        if (dict.ContainsKey(key)) dict[key] += value;
        else dict[key] = value;
    }

    /// <summary>
    /// Without a positive desired value, any positive total costs a flat 100 and a zero or negative
    /// total costs nothing. Otherwise the tolerance fraction is scaled to percentage points and
    /// only the gap beyond it is weighted by strictness. A Minimum shortfall or a Maximum excess
    /// adds a 5000 base so it outranks any in-bounds result. For example, with a percent gap of 10,
    /// weight 2 and tolerance 5, a Minimum shortfall scores 5000 + 10 × 158 = 6580, while the same
    /// overshoot scores 1 + 5 × 2 = 11.
    /// </summary>
    private decimal GoalGap(decimal actualTotal)
    {
        if (_desiredValue <= 0m)
        {
            return actualTotal <= 0m
                ? 0m
                : 100m;
        }

        var percentGap = PercentDifference(_desiredValue, actualTotal);
        var tolerance = GetGoalTolerance() * 100m;
        var strictnessWeight = GetStrictnessWeight(GetGoalStrictness());
        var rawGap = Math.Max(0m, percentGap - tolerance);

        return _goalDirection switch
        {
            AutoFillV2ConstraintDirection.Minimum => actualTotal < _desiredValue
                ? 5000m + (percentGap * (150m + (strictnessWeight * 4m)))
                : (percentGap * 0.1m) + (rawGap * strictnessWeight),
            AutoFillV2ConstraintDirection.Maximum => actualTotal > _desiredValue
                ? 5000m + (percentGap * (150m + (strictnessWeight * 4m)))
                : (percentGap * 0.1m) + (rawGap * strictnessWeight),
            _ => percentGap + (rawGap * strictnessWeight * 2m),
        };
    }

    /// <summary>
    /// statsByMetric must hold entries for _metricType and for the metric of each table index 2 to
    /// 7; a missing entry makes the indexer throw. Each table is scored on its own chosen metric.
    /// An enabled day table contributes in three places: target gap, average gap and penalty.
    /// </summary>
    private decimal ScoreStats(
        Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric,
        Dictionary<string, decimal> dayTargets,
        Dictionary<string, decimal> channelDayPartTargets,
        Dictionary<string, decimal> intervalSpotTargets)
    {
        var metricStats = statsByMetric[_metricType];
        var groupStats = statsByMetric[GetTableMetric(2)];
        var channelStats = statsByMetric[GetTableMetric(3)];
        var dayPartStats = statsByMetric[GetTableMetric(4)];
        var channelDayPartStats = statsByMetric[GetTableMetric(5)];
        var intervalSpotStats = statsByMetric[GetTableMetric(6)];
        var dayStats = statsByMetric[GetTableMetric(7)];

        var goalScore = GoalGap(metricStats.TotalValue);
        // These parts compare absolute actual values with the precomputed target dictionaries,
        // averaged per table and then weighted by that table's strictness.
        var targetGapScore =
            (_useDayPercentages ? ApplyStrictnessWeight(AverageTargetGap(dayStats.DayValues, dayTargets), _dayStrictness) : 0m) +
            (_useChannelDayPartPercentages ? ApplyStrictnessWeight(AverageTargetGap(channelDayPartStats.ChannelDayPartValues, channelDayPartTargets), _channelDayPartStrictness) : 0m) +
            (_useIntervalSpotPercentages ? ApplyStrictnessWeight(AverageTargetGap(intervalSpotStats.IntervalSpotValues, intervalSpotTargets), _intervalSpotStrictness) : 0m);
        var percentageGapScore =
            (_useGroupPercentages ? ApplyStrictnessWeight(AverageGroupGap(groupStats), _groupStrictness) : 0m) +
            (_useDayPercentages ? ApplyStrictnessWeight(AverageDayGap(dayStats), _dayStrictness) : 0m) +
            (_useDayPartPercentages ? ApplyStrictnessWeight(AverageDayPartGap(dayPartStats), _dayPartStrictness) : 0m) +
            (_useChannelPercentages ? ApplyStrictnessWeight(AverageChannelGap(channelStats), _channelStrictness) : 0m);
        // Penalties count only the gap beyond each table's tolerance. Group shares here are
        // measured against the effective target value for the group metric, not against the sum of
        // group values.
        var penaltyScore =
            (_useGroupPercentages ? GetPercentTolerancePenalty(GetPercentagesAgainstTargetTotal(groupStats.GroupValues, GetEffectiveTargetValueForMetric(GetTableMetric(2))), _groupRows, _groupStrictness) : 0m) +
            (_useDayPercentages ? GetPercentTolerancePenalty(GetDayPercentages(dayStats.DayValues), _dayRows, _dayStrictness) : 0m) +
            (_useDayPartPercentages ? GetPercentTolerancePenalty(GetPercentages(dayPartStats.DayPartValues), _dayPartRows, _dayPartStrictness) : 0m) +
            (_useChannelPercentages ? GetChannelTolerancePenalty(channelStats, _channelStrictness) : 0m) +
            (_useChannelDayPartPercentages ? GetChannelDayPartTolerancePenalty(channelDayPartStats, _channelDayPartStrictness) : 0m) +
            (_useIntervalSpotPercentages ? GetMatrixTolerancePenalty(GetIntervalSpotPercentages(intervalSpotStats), _intervalSpotRows, _intervalSpotStrictness, true) : 0m);

        return goalScore + targetGapScore + percentageGapScore + penaltyScore;
    }

    /// <summary>
    /// Rows absent from actualPercentages count as 0%, and actual keys with no row are ignored. For
    /// example, a Minimum row at 30% with actual 22%, tolerance 5 and weight 2 gives gap 8, raw gap
    /// 3 and penalty 12.
    /// </summary>
    private decimal GetPercentTolerancePenalty(
        Dictionary<string, decimal> actualPercentages,
        IEnumerable<AutoFillV2PercentRow> targetRows,
        int strictness)
    {
        var tolerance = GetTolerance(strictness) * 100m;
        var penalty = 0m;

        foreach (var row in targetRows)
        {
            var actual = actualPercentages.GetValueOrDefault(row.Key);
            var gap = DirectionGap(row.Direction, row.Percentage, actual);
            var rawGap = Math.Max(0m, gap - tolerance);
            if (rawGap > 0m)
            {
                penalty += rawGap * GetStrictnessWeight(strictness) * 2m;
            }
        }

        return penalty;
    }

    /// <summary>
    /// A channel's actual share is taken within its own group's total. A null GroupKey is looked up
    /// as the empty string, and a zero group total gives an actual share of 0.
    /// </summary>
    private decimal GetChannelTolerancePenalty(AutoFillV2Stats stats, int strictness)
    {
        var tolerance = GetTolerance(strictness) * 100m;
        var penalty = 0m;

        foreach (var row in _channelRows)
        {
            var groupTotal = stats.GroupValues.GetValueOrDefault(row.GroupKey ?? string.Empty);
            var channelTotal = stats.ChannelValues.GetValueOrDefault(row.Key);
            var actual = groupTotal <= 0m ? 0m : channelTotal / groupTotal * 100m;
            var gap = DirectionGap(row.Direction, row.Percentage, actual);
            var rawGap = Math.Max(0m, gap - tolerance);
            if (rawGap > 0m)
            {
                penalty += rawGap * GetStrictnessWeight(strictness) * 2m;
            }
        }

        return penalty;
    }

    /// <summary>
    /// Each cell's actual share is taken within its channel's total, and the gap is absolute
    /// regardless of the row's direction.
    /// </summary>
    private decimal GetChannelDayPartTolerancePenalty(AutoFillV2Stats stats, int strictness)
    {
        var tolerance = GetTolerance(strictness) * 100m;
        var penalty = 0m;

        foreach (var row in _channelDayPartRows)
        {
            var channelTotal = stats.ChannelValues.GetValueOrDefault(row.Key);
            foreach (var cell in row.Cells)
            {
                var matrixKey = MakeMatrixKey(row.Key, cell.ColumnKey);
                var actual = channelTotal <= 0m ? 0m : stats.ChannelDayPartValues.GetValueOrDefault(matrixKey) / channelTotal * 100m;
                var gap = Math.Abs(cell.Percentage - actual);
                var rawGap = Math.Max(0m, gap - tolerance);
                if (rawGap > 0m)
                {
                    penalty += rawGap * GetStrictnessWeight(strictness) * 2m;
                }
            }
        }

        return penalty;
    }

    /// <summary>
    /// Interval-by-spot cell targets are shares within their own interval, so each actual value is
    /// measured against its interval's total (as the Compare table does), not the grand total.
    /// </summary>
    private static Dictionary<string, decimal> GetIntervalSpotPercentages(AutoFillV2Stats stats)
    {
        // For example, if interval "A" totals 40 and its key for spot X holds 10, that cell's
        // share is 25%. A zero interval total gives 0.
        return stats.IntervalSpotValues.ToDictionary(kv => kv.Key, kv =>
            stats.IntervalValues.GetValueOrDefault(kv.Key[..kv.Key.LastIndexOf('|')]) is var intervalTotal && intervalTotal > 0m
                ? kv.Value / intervalTotal * 100m
                : 0m);
    }

    /// <summary>
    /// Cells whose share is missing from actualPercentages count as 0%. The gap is absolute, and
    /// only the part beyond tolerance is charged at twice the strictness weight.
    /// </summary>
    private decimal GetMatrixTolerancePenalty(
        Dictionary<string, decimal> actualPercentages,
        IEnumerable<AutoFillV2MatrixRow> targetRows,
        int strictness,
        bool useIntervalSpotKeys)
    {
        var tolerance = GetTolerance(strictness) * 100m;
        var penalty = 0m;

        foreach (var row in targetRows)
        {
            foreach (var cell in row.Cells)
            {
                // For interval-by-spot keys the spot comes from the first character of the column
                // name, matching how CalculateStats keys by the spotcode character.
                var key = useIntervalSpotKeys ? MakeIntervalSpotKey(row.Key, cell.ColumnName[0]) : MakeMatrixKey(row.Key, cell.ColumnKey);
                var actual = actualPercentages.GetValueOrDefault(key);
                var gap = Math.Abs(cell.Percentage - actual);
                var rawGap = Math.Max(0m, gap - tolerance);
                if (rawGap > 0m)
                {
                    penalty += rawGap * GetStrictnessWeight(strictness) * 2m;
                }
            }
        }

        return penalty;
    }

    /// <summary>
    /// Averages PercentDifference over the targets only. Targets with no actual value count as 0,
    /// keys present only in actualValues are ignored, and an empty target set scores 0.
    /// </summary>
    private decimal AverageTargetGap(
        Dictionary<string, decimal> actualValues,
        Dictionary<string, decimal> targetValues)
    {
        if (targetValues.Count == 0) return 0m;

        var totalGap = 0m;

        foreach (var target in targetValues)
        {
            var actual = actualValues.GetValueOrDefault(target.Key);
            totalGap += PercentDifference(target.Value, actual);
        }

        return totalGap / targetValues.Count;
    }

    private decimal AverageGroupGap(AutoFillV2Stats stats)
    {
        var percentages = GetPercentagesAgainstTargetTotal(stats.GroupValues, GetEffectiveTargetValueForMetric(GetTableMetric(2)));
        // The empty check is needed because Average on an empty sequence throws.
        if (_groupRows.Count == 0) return 0m;
        return _groupRows.Average(row => DirectionGap(row.Direction, row.Percentage, percentages.GetValueOrDefault(row.Key)));
    }

    private decimal AverageDayGap(AutoFillV2Stats stats)
    {
        var percentages = GetDayPercentages(stats.DayValues);
        if (_dayRows.Count == 0) return 0m;
        return _dayRows.Average(row => DirectionGap(row.Direction, row.Percentage, percentages.GetValueOrDefault(row.Key)));
    }

    private decimal AverageDayPartGap(AutoFillV2Stats stats)
    {
        var percentages = GetPercentages(stats.DayPartValues);
        if (_dayPartRows.Count == 0) return 0m;
        return _dayPartRows.Average(row => DirectionGap(row.Direction, row.Percentage, percentages.GetValueOrDefault(row.Key)));
    }

    /// <summary>
    /// Averages the per-group averages, so each group weighs the same however many channels it has.
    /// For example, one group with a single channel gap of 10 and another with three gaps of 0 give
    /// (10 + 0) / 2 = 5, not 2.5. Rows with a null GroupKey form their own group and read the
    /// empty-string group total.
    /// </summary>
    private decimal AverageChannelGap(AutoFillV2Stats stats)
    {
        var groups = _channelRows.GroupBy(row => row.GroupKey).ToList();
        if (groups.Count == 0) return 0m;

        return groups.Average(groupRows =>
        {
            var groupTotal = stats.GroupValues.GetValueOrDefault(groupRows.Key ?? string.Empty);
            return groupRows.Average(row =>
            {
                var channelTotal = stats.ChannelValues.GetValueOrDefault(row.Key);
                var actual = groupTotal <= 0m ? 0m : channelTotal / groupTotal * 100m;
                return DirectionGap(row.Direction, row.Percentage, actual);
            });
        });
    }

    /// <summary>
    /// Minimum counts only a shortfall and Maximum only an excess; any other direction counts both.
    /// For example, target 20 and actual 25 give 0, 5 and 5 respectively.
    /// </summary>
    private static decimal DirectionGap(AutoFillV2ConstraintDirection direction, decimal target, decimal actual) => direction switch
    {
        AutoFillV2ConstraintDirection.Minimum => Math.Max(0m, target - actual),
        AutoFillV2ConstraintDirection.Maximum => Math.Max(0m, actual - target),
        _ => Math.Abs(target - actual),
    };

    /// <summary>
    /// Stats are built once and captured by the returned function, so each row lookup is a
    /// dictionary read. With no accepted proposal, the proposed stats are empty and the proposed
    /// columns read 0. Shares here come from GetPercentages over the group values, not from the
    /// target-total version used in scoring.
    /// </summary>
    private Func<AutoFillV2PercentRow, (decimal CurrentPct, decimal ProposedPct, decimal CurrentTotal, decimal ProposedTotal)> CreateGroupMirrorGetter()
    {
        var currentStats = BuildCurrentStats(GetTableMetric(2));
        var proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(GetTableMetric(2));

        var currentPcts = GetPercentages(currentStats.GroupValues);
        var proposedPcts = GetPercentages(proposedStats.GroupValues);

        return row => (
            currentPcts.GetValueOrDefault(row.Key),
            proposedPcts.GetValueOrDefault(row.Key),
            currentStats.GroupValues.GetValueOrDefault(row.Key),
            proposedStats.GroupValues.GetValueOrDefault(row.Key));
    }

    private Func<AutoFillV2PercentRow, (decimal CurrentPct, decimal ProposedPct, decimal CurrentTotal, decimal ProposedTotal)> CreateDayMirrorGetter()
    {
        // Dated day values are folded into weekday totals before shares are taken, so table rows
        // are matched by weekday key.
        var currentValues = GetWeekdayTotals(BuildCurrentStats(GetTableMetric(7)).DayValues);
        var proposedValues = AcceptedProposal == null ? new Dictionary<string, decimal>() : GetWeekdayTotals(BuildProposedStats(GetTableMetric(7)).DayValues);
        var currentPercentages = GetPercentages(currentValues);
        var proposedPercentages = GetPercentages(proposedValues);

        return row => (
            currentPercentages.GetValueOrDefault(row.Key),
            proposedPercentages.GetValueOrDefault(row.Key),
            currentValues.GetValueOrDefault(row.Key),
            proposedValues.GetValueOrDefault(row.Key));
    }

    private Func<AutoFillV2PercentRow, (decimal CurrentPct, decimal ProposedPct, decimal CurrentTotal, decimal ProposedTotal)> CreateDayPartMirrorGetter()
    {
        var currentStats = BuildCurrentStats(GetTableMetric(4));
        var proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(GetTableMetric(4));

        var currentPcts = GetPercentages(currentStats.DayPartValues);
        var proposedPcts = GetPercentages(proposedStats.DayPartValues);

        return row => (
            currentPcts.GetValueOrDefault(row.Key),
            proposedPcts.GetValueOrDefault(row.Key),
            currentStats.DayPartValues.GetValueOrDefault(row.Key),
            proposedStats.DayPartValues.GetValueOrDefault(row.Key));
    }

    /// <summary>
    /// Shares are taken within the channel's group, while the totals returned are the channel's own
    /// totals.
    /// </summary>
    private Func<AutoFillV2PercentRow, (decimal CurrentPct, decimal ProposedPct, decimal CurrentTotal, decimal ProposedTotal)> CreateChannelMirrorGetter()
    {
        var currentStats = BuildCurrentStats(GetTableMetric(3));
        var proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(GetTableMetric(3));

        return row =>
        {
            var currentGroupTotal = currentStats.GroupValues.GetValueOrDefault(row.GroupKey ?? string.Empty);
            var proposedGroupTotal = proposedStats.GroupValues.GetValueOrDefault(row.GroupKey ?? string.Empty);
            var currentChannelTotal = currentStats.ChannelValues.GetValueOrDefault(row.Key);
            var proposedChannelTotal = proposedStats.ChannelValues.GetValueOrDefault(row.Key);
            var currentPct = currentGroupTotal <= 0m ? 0m : currentChannelTotal / currentGroupTotal * 100m;
            var proposedPct = proposedGroupTotal <= 0m ? 0m : proposedChannelTotal / proposedGroupTotal * 100m;

            return (currentPct, proposedPct, currentChannelTotal, proposedChannelTotal);
        };
    }

    /// <summary>
    /// Results are keyed by the same matrix key used in scoring. Shares are taken within each
    /// channel's total, and a repeated key overwrites the earlier entry.
    /// </summary>
    private Dictionary<string, (decimal CurrentPct, decimal ProposedPct)> GetChannelDayPartMirrorValues()
    {
        var values = new Dictionary<string, (decimal CurrentPct, decimal ProposedPct)>();
        var currentStats = BuildCurrentStats(GetTableMetric(5));
        var proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(GetTableMetric(5));

        foreach (var row in _channelDayPartRows)
        {
            var currentChannelTotal = currentStats.ChannelValues.GetValueOrDefault(row.Key);
            var proposedChannelTotal = proposedStats.ChannelValues.GetValueOrDefault(row.Key);
            foreach (var cell in row.Cells)
            {
                var matrixKey = MakeMatrixKey(row.Key, cell.ColumnKey);
                var currentPct = currentChannelTotal <= 0m ? 0m : currentStats.ChannelDayPartValues.GetValueOrDefault(matrixKey) / currentChannelTotal * 100m;
                var proposedPct = proposedChannelTotal <= 0m ? 0m : proposedStats.ChannelDayPartValues.GetValueOrDefault(matrixKey) / proposedChannelTotal * 100m;
                values[matrixKey] = (currentPct, proposedPct);
            }
        }

        return values;
    }

    /// <summary>
    /// Keys are built from the first character of each column name, as in
    /// GetMatrixTolerancePenalty, so the displayed shares line up with the scored cells. Each share
    /// is taken within its interval's total.
    /// </summary>
    private Dictionary<string, (decimal CurrentPct, decimal ProposedPct)> GetIntervalSpotMirrorValues()
    {
        var currentStats = BuildCurrentStats(GetTableMetric(6));
        var proposedStats = AcceptedProposal == null ? new AutoFillV2Stats() : BuildProposedStats(GetTableMetric(6));
        var values = new Dictionary<string, (decimal CurrentPct, decimal ProposedPct)>();

        foreach (var row in _intervalSpotRows)
        {
            var currentIntervalTotal = currentStats.IntervalValues.GetValueOrDefault(row.Key);
            var proposedIntervalTotal = proposedStats.IntervalValues.GetValueOrDefault(row.Key);
            foreach (var cell in row.Cells)
            {
                var key = MakeIntervalSpotKey(row.Key, cell.ColumnName[0]);
                var currentPct = currentIntervalTotal <= 0m ? 0m : currentStats.IntervalSpotValues.GetValueOrDefault(key) / currentIntervalTotal * 100m;
                var proposedPct = proposedIntervalTotal <= 0m ? 0m : proposedStats.IntervalSpotValues.GetValueOrDefault(key) / proposedIntervalTotal * 100m;
                values[key] = (currentPct, proposedPct);
            }
        }

        return values;
    }
}
