/*
 * Refines a seeded spot plan within a time budget that grows with the number of selected tuples,
 * then returns the plan with its per-metric stats; the same partial class also holds helpers for
 * list rotation, de-duplication, stats accumulation and percentage-table validation.
 * RefineIterativeAssignments derives program ranks, percentage targets and weekday date buckets
 * from the editable scoped terms. It hands these and the working assignment list to a
 * RefinementSession and routes scoring and every repair through that session. Up to three passes
 * repair channel-day balance, then channel-group balance, then whole-plan balance, one weekday
 * bucket at a time. A stop request ends the passes early, but the method still returns its result
 * unless the execution then reports cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window : Window
    {
        private (List<AutoFillV2Assignment> Assignments, Dictionary<AutoFillV2MetricType, AutoFillV2Stats> StatsByMetric) RefineIterativeAssignments(
            List<AutoFillV2Assignment> seedAssignments,
            IReadOnlyCollection<int> lockedTermIds,
            IReadOnlyList<AutoFillV2Candidate> allCandidates,
            IProgress<(string Title, string Detail)>? progress = null,
            AutoFillV2Execution? execution = null)
        {
            // The session below is given this exact list object, so whatever the repairs do to the
            // session's list is what the method returns.
            var currentAssignments = seedAssignments.ToList();
            var lockedTermIdSet = lockedTermIds.ToHashSet();
            var ignorePricePerSecond = IsUniformDispersionMode();
            // Sorted distinct editable dates per channel. A channel appears only if it has at
            // least one editable term, and the keys of this map also serve as the full channel set
            // for the whole-plan phase.
            var editableDatesByChannel = _scopedTerms
                .Where(term => term.IsEditable)
                .GroupBy(term => term.ChannelKey)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(term => term.Date).Distinct().OrderBy(date => date).ToList());

            // Ranks programs by their cheapest editable price per second, cheapest first. Ties
            // keep their grouping order because OrderBy is stable.
            var programsByCheapness = _scopedTerms
                .Where(term => term.IsEditable)
                .GroupBy(term => term.Tuple.MediaPlan.xmpid)
                .Select(group => new { Xmpid = group.Key, Price = group.Min(term => term.PricePerSecond) })
                .OrderBy(item => item.Price)
                .Select((item, index) => new { item.Xmpid, Rank = index })
                .ToList();

            var programRankMap = new Dictionary<int, decimal>();
            // Scales ranks into 0..1: with five programs the denominator is 4, giving 0, 0.25,
            // 0.5, 0.75 and 1. With one program, Max keeps the denominator at 1 so that program
            // gets 0 instead of a division by zero.
            var denominator = Math.Max(programsByCheapness.Count - 1, 1);
            foreach (var item in programsByCheapness)
            {
                programRankMap[item.Xmpid] = (decimal)item.Rank / denominator;
            }

            var worstProgramsByChannel = _scopedTerms
                .Where(term => term.IsEditable)
                .GroupBy(term => term.ChannelKey)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        var programsByPrice = group
                            .GroupBy(term => term.Tuple.MediaPlan.xmpid)
                            .Select(programGroup => new
                            {
                                Xmpid = programGroup.Key,
                                Price = programGroup.Min(term => term.PricePerSecond)
                            })
                            .OrderByDescending(item => item.Price)
                            .ToList();

                        var count = (int)Math.Ceiling(programsByPrice.Count * 0.20m);
                        return count > 0
                            ? programsByPrice.Take(count).Select(item => item.Xmpid).ToHashSet()
                            : new HashSet<int>();
                    });

            var goalMetric = _metricType;
            var groupMetric = GetTableMetric(2);
            var channelMetric = GetTableMetric(3);
            var channelDayPartMetric = GetTableMetric(5);
            var intervalSpotMetric = GetTableMetric(6);
            var dayMetric = GetTableMetric(7);
            var effectiveChannelDayPartTarget = GetEffectiveTargetValueForMetric(channelDayPartMetric);
            var effectiveIntervalSpotTarget = GetEffectiveTargetValueForMetric(intervalSpotMetric);
            var effectiveDayTarget = GetEffectiveTargetValueForMetric(dayMetric);
            // Each target table is built only when its percentage mode is on; otherwise the
            // session receives an empty dictionary.
            var dayTargets = _useDayPercentages
                ? GetPercentTargets(_dayRows, effectiveDayTarget)
                : new Dictionary<string, decimal>();
            var channelDayPartTargets = _useChannelDayPartPercentages
                ? GetChannelDayPartTargets(BuildCurrentStats(channelDayPartMetric), effectiveChannelDayPartTarget)
                : new Dictionary<string, decimal>();
            var intervalSpotTargets = _useIntervalSpotPercentages
                ? GetIntervalSpotTargets(effectiveIntervalSpotTarget)
                : new Dictionary<string, decimal>();

            var refinementStopwatch = Stopwatch.StartNew();
            // For example, 50 selected tuples give 2200 + 1100 = 3300 ms. From 119 tuples upward
            // the extra part is capped at 2600, so the budget never exceeds 4800 ms.
            var refinementBudget = TimeSpan.FromMilliseconds(
                2200 + Math.Min(2600, _selectedTuples.Count * 22));

            // The heuristic caches start empty and at zero and are handed to the session.
            decimal currentGoalTotalForHeuristics = default;
            Dictionary<string, int> channelDayCountsForHeuristics = new();
            Dictionary<string, decimal> channelDayAveragesForHeuristics = new();
            Dictionary<string, decimal> intervalRankAveragesForHeuristics = new();
            decimal globalRankAverageForHeuristics = default;

            // The refinement state; its checks and repairs read and change this method's plan.
            var session = new RefinementSession
            {
                Owner = this,
                allCandidates = allCandidates,
                currentAssignments = currentAssignments,
                lockedTermIdSet = lockedTermIdSet,
                refinementStopwatch = refinementStopwatch,
                refinementBudget = refinementBudget,
                execution = execution,
                ignorePricePerSecond = ignorePricePerSecond,
                goalMetric = goalMetric,
                programRankMap = programRankMap,
                editableDatesByChannel = editableDatesByChannel,
                dayTargets = dayTargets,
                channelDayPartTargets = channelDayPartTargets,
                intervalSpotTargets = intervalSpotTargets,
                channelDayCountsForHeuristics = channelDayCountsForHeuristics,
                channelDayAveragesForHeuristics = channelDayAveragesForHeuristics,
                intervalRankAveragesForHeuristics = intervalRankAveragesForHeuristics,
                globalRankAverageForHeuristics = globalRankAverageForHeuristics
            };
            // These local functions forward to the session, so the loops below read as plain calls
            // against the shared state.
            Dictionary<AutoFillV2MetricType, AutoFillV2Stats> GetStatsByMetric(List<AutoFillV2Assignment> assignments) => session.BuildStatsByMetric(assignments);
            RefinementSession ComputeIterativeScore(List<AutoFillV2Assignment> assignments, Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric) => session.Score(assignments, statsByMetric);
            void Report(IProgress<(string Title, string Detail)>? reporter, string detail) => session.Report(reporter, detail);
            // Uses .NET DayOfWeek numbering, where Sunday is 0 and Saturday is 6.
            int GetWeekdayIndexCsharp(DateOnly date) => (int)date.DayOfWeek;
            void BeginRefinement() => session.BeginRefinement();
            bool TryRepairChannelDayBucket(string channelKey, string groupKey, IReadOnlyCollection<DateOnly> bucketDates) => session.TryRepairChannelDayBucket(channelKey, groupKey, bucketDates);
            bool TryRepairChannelGroupBucket(IReadOnlyCollection<string> channelKeys, IReadOnlyCollection<DateOnly> bucketDates, string? groupKey) => session.RefinePairSwapWithinBudget(channelKeys, bucketDates, groupKey);

            var currentStatsByMetric = GetStatsByMetric(currentAssignments);
            // Scored once from the seed; the penalty orderings in all three phases read this
            // score.
            var currentScore = ComputeIterativeScore(currentAssignments, currentStatsByMetric);

            // With day percentages on or dispersion level 0, the seed plan and its stats are
            // returned untouched, after scoring but before any repair.
            if (_useDayPercentages || _dispersionLevel == 0)
            {
                return (currentAssignments, currentStatsByMetric);
            }

            Report(progress, "Improving the draft by moving or replacing spots.");

            // Takes the group key of a channel's first editable term, mapping null to an empty
            // string so it can serve as a dictionary key below.
            var channelGroupByKey = _scopedTerms
                .Where(term => term.IsEditable)
                .GroupBy(term => term.ChannelKey)
                .ToDictionary(group => group.Key, group => group.First().GroupKey ?? string.Empty);
            // Inverts the map into group key to channel keys, sorted by key so the channel order
            // passed to the repairs is fixed.
            var channelKeysByGroup = channelGroupByKey
                .GroupBy(item => item.Value)
                .ToDictionary(group => group.Key, group => group.Select(item => item.Key).OrderBy(key => key).ToList());
            // Groups the editable dates by weekday, joined with the IsWeekend flag, and keeps only
            // buckets with at least two dates. For example, two full weeks of editable dates give
            // seven buckets of two dates each, while a single week gives none, and the passes then
            // have nothing to repair.
            var weekdayBuckets = _scopedTerms
                .Where(term => term.IsEditable)
                .Select(term => term.Date)
                .Distinct()
                .OrderBy(date => date)
                .GroupBy(date => $"{GetWeekdayIndexCsharp(date)}|{(IsWeekend(date) ? "WE" : "WD")}")
                .Select(group => group.OrderBy(date => date).ToList())
                .Where(bucket => bucket.Count > 1)
                .ToList();

            BeginRefinement();
            try
            {
                // At most three passes. A pass stops early when the budget runs out, and the loop
                // ends after the first pass that changes nothing.
                for (var pass = 0; pass < 3; pass++)
                {
                    execution?.Checkpoint();
                    if (refinementStopwatch.Elapsed >= refinementBudget)
                    {
                        break;
                    }

                    var changedThisPass = false;

                    Report(progress, "Balancing day counts inside each channel.");
                    foreach (var bucketDates in weekdayBuckets)
                    {
                        // Per bucket, only channels with a positive channel-day penalty are tried,
                        // worst first, capped at the twelve largest penalties.
                        foreach (var entry in editableDatesByChannel
                                     .Where(item => item.Value.Count > 0)
                                     .Select(item => new
                                     {
                                         ChannelKey = item.Key,
                                         GroupKey = channelGroupByKey.GetValueOrDefault(item.Key, string.Empty),
                                         Penalty = currentScore.GetChannelDayPenalty(item.Key, bucketDates)
                                     })
                                     .Where(entry => entry.Penalty > 0)
                                     .OrderByDescending(entry => entry.Penalty)
                                     .Take(12)
                                     .ToList())
                        {
                            if (TryRepairChannelDayBucket(entry.ChannelKey, entry.GroupKey, bucketDates))
                            {
                                changedThisPass = true;
                            }

                            // Once the budget is spent, this break and the one after the inner
                            // loop end the phase. The next phase still makes at most one repair
                            // attempt before its own check stops it, and the pass check then ends
                            // the loop.
                            if (refinementStopwatch.Elapsed >= refinementBudget)
                            {
                                break;
                            }
                        }

                        if (refinementStopwatch.Elapsed >= refinementBudget)
                        {
                            break;
                        }
                    }

                    Report(progress, "Balancing positions inside each channel group.");
                    foreach (var bucketDates in weekdayBuckets)
                    {
                        // Every channel group is tried in each bucket, highest group penalty
                        // first; there is no cap here, unlike the channel-day phase.
                        foreach (var channelGroup in channelKeysByGroup
                                     .OrderByDescending(item => currentScore.GetChannelGroupPenalty(item.Value, bucketDates)))
                        {
                            if (TryRepairChannelGroupBucket(channelGroup.Value, bucketDates, channelGroup.Key))
                            {
                                changedThisPass = true;
                            }

                            if (refinementStopwatch.Elapsed >= refinementBudget)
                            {
                                break;
                            }
                        }

                        if (refinementStopwatch.Elapsed >= refinementBudget)
                        {
                            break;
                        }
                    }

                    Report(progress, "Balancing positions across the whole plan.");
                    foreach (var bucketDates in weekdayBuckets)
                    {
                        // A null group key together with every channel key asks the pair-swap
                        // repair to balance the bucket across the whole plan.
                        if (TryRepairChannelGroupBucket(editableDatesByChannel.Keys.ToList(), bucketDates, null))
                        {
                            changedThisPass = true;
                        }

                        if (refinementStopwatch.Elapsed >= refinementBudget)
                        {
                            break;
                        }
                    }

                    // Ending on an unchanged pass avoids repeating repairs that already found
                    // nothing to improve.
                    if (!changedThisPass)
                    {
                        break;
                    }
                }

                Report(progress, "Finalizing weekly day balance.");
            }
            catch (AutoFillV2StopRequestedException)
            {
            }

            // A stop request caught above still reaches the return with the work done so far, but
            // ThrowIfCancelled on the execution is checked first. With no execution there is no
            // check.
            execution?.ThrowIfCancelled();
            return (currentAssignments, currentStatsByMetric);
        }

        /// <summary>
        /// Keeps the first occurrence of each value under default equality: for example, 3, 1, 3,
        /// 2, 1 becomes 3, 1, 2.
        /// </summary>
        private static List<T> DistinctPreserveOrder<T>(IEnumerable<T> values)
        {
            var result = new List<T>();
            var seen = new HashSet<T>();

            foreach (var value in values)
            {
                if (seen.Add(value))
                {
                    result.Add(value);
                }
            }

            return result;
        }

        private static List<T> RotateListIterative<T>(IList<T> values, int startIndex)
        {
            if (values.Count == 0)
            {
                return new List<T>();
            }

            // Normalizes any start, including a negative one, into 0..Count-1. With five items, a
            // start of -2 gives ((-2 % 5) + 5) % 5 = 3, so the result is items 3, 4, 0, 1, 2. A
            // start of 7 gives 2. A new list is always returned.
            var normalizedStart = ((startIndex % values.Count) + values.Count) % values.Count;
            return values.Skip(normalizedStart).Concat(values.Take(normalizedStart)).ToList();
        }

        private static int GetNextCursorIterative<T>(IList<T> values, T selected)
        {
            if (values.Count == 0)
            {
                return 0;
            }

            // IndexOf finds the first match, so with duplicates the cursor follows the earliest
            // one. With three items and the selection at index 2, the cursor wraps to 0. A missing
            // selection also resets it to 0.
            var index = values.IndexOf(selected);
            return index < 0 ? 0 : (index + 1) % values.Count;
        }

        private void AddAssignmentToStatsIterative(
            AutoFillV2Stats stats,
            AutoFillV2Assignment assignment,
            AutoFillV2MetricType metricType,
            decimal multiplier = 1m)
        {
            // A negative multiplier makes TotalValue move down by the same amount that a
            // multiplier of 1 would add.
            var value = assignment.Metrics.GetValue(metricType) * multiplier;
            // The interval key is computed once and used for both the interval and the
            // interval-spot keys, so the two breakdowns always use the same interval.
            var intervalKey = GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode);
            stats.TotalValue += value;
            AddToDictionary(stats.GroupValues, assignment.ScopedTerm.GroupKey, value);
            AddToDictionary(stats.ChannelValues, assignment.ScopedTerm.ChannelKey, value);
            AddToDictionary(stats.DayValues, GetDayKey(assignment.ScopedTerm.Date), value);
            AddToDictionary(stats.ChannelDateValues, MakeMatrixKey(assignment.ScopedTerm.ChannelKey, GetDayKey(assignment.ScopedTerm.Date)), value);
            AddToDictionary(stats.DayPartValues, assignment.ScopedTerm.DayPartKey, value);
            AddToDictionary(stats.ChannelDayPartValues, MakeMatrixKey(assignment.ScopedTerm.ChannelKey, assignment.ScopedTerm.DayPartKey), value);
            AddToDictionary(stats.IntervalValues, intervalKey, value);
            // Spot values are keyed by the spot code's string form, while the interval-spot key is
            // built from the code itself.
            AddToDictionary(stats.SpotValues, assignment.Spotcode.ToString(), value);
            AddToDictionary(stats.IntervalSpotValues, MakeIntervalSpotKey(intervalKey, assignment.Spotcode), value);
        }

        private void ValidateTables()
        {
            // Collects every table error before throwing, so one InvalidOperationException reports
            // all failing tables together.
            var errors = new List<string>();

            if (_useGroupPercentages &&
                !IsNear(_groupRows.Sum(row => row.Percentage), 100m))
            {
                errors.Add(AutoFillV2Window.TableValidationText.Groups(
                    _groupRows.Sum(row => row.Percentage)));
            }

            // Channel percentages must reach 100 within each group separately, not across all
            // channels. A null group name is reported as "Group".
            foreach (var channelGroup in _channelRows.GroupBy(row => row.GroupName))
            {
                if (_useChannelPercentages &&
                    !IsNear(channelGroup.Sum(row => row.Percentage), 100m))
                {
                    errors.Add(AutoFillV2Window.TableValidationText.ChannelGroup(
                        channelGroup.Key ?? "Group",
                        channelGroup.Sum(row => row.Percentage)));
                }
            }

            if (_useDayPercentages)
            {
                var weekdayValidationMessage = GetWeekdayValidationMessage();
                if (!string.IsNullOrWhiteSpace(weekdayValidationMessage))
                {
                    errors.Add(weekdayValidationMessage);
                }
            }

            if (_useDayPartPercentages &&
                !IsNear(_dayPartRows.Sum(row => row.Percentage), 100m))
            {
                errors.Add(AutoFillV2Window.TableValidationText.DayParts(
                    _dayPartRows.Sum(row => row.Percentage)));
            }

            if (_useChannelDayPartPercentages)
            {
                errors.AddRange(GetChannelDayPartValidationErrors());
            }

            if (_useIntervalSpotPercentages)
            {
                errors.AddRange(GetIntervalSpotValidationErrors());
            }

            if (errors.Count > 0)
            {
                // Distinct drops repeated messages, and the rest are joined one per line.
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors.Distinct()));
            }
        }

        private static bool IsNear(decimal value, decimal expected)
        {
            // The tolerance is inclusive: 99.99 is accepted against 100, but 99.98 is not.
            return Math.Abs(value - expected) <= 0.01m;
        }

        private Dictionary<string, decimal> GetPercentTargets(
            IEnumerable<AutoFillV2PercentRow> rows,
            decimal desiredTotal)
        {
            // Splits the desired total by each row's percentage, so 1200 with a 25% row gives 300.
            // Duplicate row keys make ToDictionary throw an ArgumentException.
            return rows.ToDictionary(row => row.Key, row => desiredTotal * row.Percentage / 100m);
        }
    }
}
