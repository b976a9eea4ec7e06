/*
 * Holds the small scope objects that carry per-step state for an auto-fill pass and its refinement
 * phase, so that lambda predicates, selectors and scorers can read values such as an interval key,
 * date, group or channel. The candidate scopes form a parent chain: remaining candidates point to
 * the pass, interval to remaining, interval candidates to interval, date to interval candidates,
 * date candidates to date, group to date candidates, and channel to group, so deeper scopes reach
 * pass-level lookups by walking up that chain. CandidateCostScope ranks candidates by a
 * precomputed cost table. RefinementScope holds the state of the refinement search and scores
 * assignment sets by metric targets plus balance penalties. It also keeps cached heuristics that
 * rank which assignment to remove or which candidate to add next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    private sealed partial class TermCandidateFactory
    {
        /// <summary>
        /// Builds one candidate from this factory's term, using the entry's key as the spot code
        /// and its value as the metric bag, so each entry of a per-spot metric dictionary yields
        /// one candidate.
        /// </summary>
        internal AutoFillV2Candidate CreateCandidate(KeyValuePair<char, AutoFillV2MetricBag> kvp)
        {
            return new AutoFillV2Candidate { ScopedTerm = term, Spotcode = kvp.Key, Metrics = kvp.Value };
        }
    }

    private sealed class RemainingCandidatesScope
    {
        public List<AutoFillV2Candidate> remainingCandidates;
        public FillPassScope Pass;

        /// <summary>
        /// True when at least one remaining candidate's date maps to the given interval key under
        /// the owner's current interval mode, so the caller can skip intervals with nothing left to
        /// place.
        /// </summary>
        internal bool HasCandidatesInInterval(string interval)
        {
            return remainingCandidates.Any(candidate =>
                GetIntervalKey(candidate.ScopedTerm.Date, Pass.Owner._intervalMode) == interval);
        }
    }

    private sealed class IntervalScope
    {
        public string intervalKey;
        public RemainingCandidatesScope Remaining;

        /// <summary>
        /// Uses the same date-to-interval mapping as HasCandidatesInInterval, so a candidate
        /// counted there is also matched here.
        /// </summary>
        internal bool IsInInterval(AutoFillV2Candidate candidate)
        {
            return GetIntervalKey(candidate.ScopedTerm.Date, Remaining.Pass.Owner._intervalMode) == intervalKey;
        }

        /// <summary>
        /// Looks up the pass's value for this interval and the spot's first character. An empty
        /// spot string throws IndexOutOfRangeException at spot[0].
        /// </summary>
        internal decimal GetSpotValueFirst(string spot)
        {
            return Remaining.Pass.GetIntervalSpotValue(intervalKey, spot[0]);
        }

        /// <summary>
        /// Returns the same lookup as GetSpotValueFirst: the interval value keyed by the spot's
        /// first character.
        /// </summary>
        internal decimal GetSpotValueSecond(string spot)
        {
            return Remaining.Pass.GetIntervalSpotValue(intervalKey, spot[0]);
        }

        /// <summary>
        /// Same interval and first-character lookup as the other GetSpotValue methods.
        /// </summary>
        internal decimal GetSpotValueThird(string spot)
        {
            return Remaining.Pass.GetIntervalSpotValue(intervalKey, spot[0]);
        }

        /// <summary>
        /// Same interval and first-character lookup as the other GetSpotValue methods.
        /// </summary>
        internal decimal GetSpotValueFourth(string spot)
        {
            return Remaining.Pass.GetIntervalSpotValue(intervalKey, spot[0]);
        }

        /// <summary>
        /// Same interval and first-character lookup as the other GetSpotValue methods.
        /// </summary>
        internal decimal GetSpotValueFifth(string spot)
        {
            return Remaining.Pass.GetIntervalSpotValue(intervalKey, spot[0]);
        }
    }

    private sealed class IntervalCandidatesScope
    {
        public List<AutoFillV2Candidate> intervalCandidates;
        public IntervalScope Interval;

        /// <summary>
        /// Lets the caller skip calendar dates inside the interval that have no candidate left.
        /// </summary>
        internal bool HasCandidatesOnDate(DateOnly date)
        {
            return intervalCandidates.Any(candidate => candidate.ScopedTerm.Date == date);
        }
    }

    private sealed class DateScope
    {
        public DateOnly date;
        public IntervalCandidatesScope IntervalCandidates;

        internal bool IsOnDate(AutoFillV2Candidate candidate)
        {
            return candidate.ScopedTerm.Date == date;
        }
    }

    private sealed class DateCandidatesScope
    {
        public List<AutoFillV2Candidate> dateCandidates;
        public DateScope DateContext;

        /// <summary>
        /// Takes the distinct channel keys of this date's candidates in the group, keeping
        /// first-seen order, and maps each to the pass's group-channel value. It returns the
        /// largest. With no candidates in the group, DefaultIfEmpty yields decimal.MinValue instead
        /// of letting Max throw on an empty sequence.
        /// </summary>
        internal decimal GetMaxGroupChannelValue(string group)
        {
            return DistinctPreserveOrder(dateCandidates
                    .Where(candidate => candidate.ScopedTerm.GroupKey == group)
                    .Select(candidate => candidate.ScopedTerm.ChannelKey))
                .Select(channel => DateContext.IntervalCandidates.Interval.Remaining.Pass.GetGroupChannelValue(group, channel))
                .DefaultIfEmpty(decimal.MinValue)
                .Max();
        }
    }

    private sealed class GroupScope
    {
        public string groupKey;
        public DateCandidatesScope DateCandidates;

        internal bool IsInGroup(AutoFillV2Candidate candidate)
        {
            return candidate.ScopedTerm.GroupKey == groupKey;
        }

        /// <summary>
        /// Walks up from date candidates to the pass to read the value stored for this group paired
        /// with the given channel.
        /// </summary>
        internal decimal GetGroupChannelValue(string channel)
        {
            return DateCandidates.DateContext.IntervalCandidates.Interval.Remaining.Pass.GetGroupChannelValue(groupKey, channel);
        }
    }

    private sealed class ChannelScope
    {
        public string channelKey;
        public GroupScope Group;

        internal bool IsInChannel(AutoFillV2Candidate candidate)
        {
            return candidate.ScopedTerm.ChannelKey == channelKey;
        }

        /// <summary>
        /// Reads the pass's value for this channel paired with the given day part, reaching the
        /// pass through the full scope chain.
        /// </summary>
        internal decimal GetChannelDayPartValue(string dayPart)
        {
            return Group.DateCandidates.DateContext.IntervalCandidates.Interval.Remaining.Pass.GetChannelDayPartValue(channelKey, dayPart);
        }
    }

    private sealed class CandidateCostScope
    {
        /// <summary>
        /// Cost per candidate. Every lookup below uses the indexer, so a candidate missing from
        /// this table throws KeyNotFoundException.
        /// </summary>
        public Dictionary<AutoFillV2Candidate, decimal> costs;
        /// <summary>
        /// Spread between the smallest and largest cost, used to scale costs in ScoreCandidate.
        /// Zero means all costs are equal.
        /// </summary>
        public decimal costRange;
        public decimal minimumCost;
        public AutoFillV2Candidate preferred;
        public RemainingCandidatesScope Remaining;

        /// <summary>
        /// Delegates the choice within one group to the owner's efficiency selector. It passes the
        /// remaining gap to the goal as desired value minus the current goal total, which turns
        /// negative once the goal is exceeded.
        /// </summary>
        internal AutoFillV2Candidate SelectGroupCandidate(IGrouping<string, AutoFillV2Candidate> group)
        {
            var pass = Remaining.Pass;
            return pass.Owner.SelectEfficientCandidate(group, GetCost, pass.GetCandidateValue,
                pass.Owner._desiredValue - pass.GetCurrentGoalTotal());
        }

        internal decimal GetCost(AutoFillV2Candidate candidate)
        {
            return costs[candidate];
        }

        internal decimal GetCostForOrdering(AutoFillV2Candidate candidate)
        {
            return costs[candidate];
        }

        internal decimal GetCostForFallback(AutoFillV2Candidate candidate)
        {
            return costs[candidate];
        }

        /// <summary>
        /// Adds a distribution score for the stats projected with this candidate to a cost term
        /// scaled into [0,1] for costs in range. Example: minimum 100, range 50 and cost 125 give
        /// (125-100)/50 = 0.5. A zero range adds 0, which avoids dividing by zero.
        /// </summary>
        internal decimal ScoreCandidate(AutoFillV2Candidate candidate)
        {
            var pass = Remaining.Pass;
            return pass.Owner.ScoreCandidateDistribution(pass.statsByMetric, pass.ProjectStats(candidate), pass.channelDateTargets)
                   + (costRange > 0m ? (costs[candidate] - minimumCost) / costRange : 0m);
        }

        /// <summary>
        /// Compares by reference, not by value, so only the exact preferred instance gets rank 0.
        /// An ascending sort on this key puts it ahead of all others.
        /// </summary>
        internal int GetPreferredRank(AutoFillV2Candidate candidate)
        {
            return ReferenceEquals(candidate, preferred) ? 0 : 1;
        }
    }

    private sealed partial class RefinementScope
    {
        /// <summary>
        /// May be null; ReportProgress then does nothing.
        /// </summary>
        public IProgress<(string Status, string Detail)> progress;
        public List<AutoFillV2Assignment> currentAssignments;
        /// <summary>
        /// Term ids that count as already placed. They are excluded from the added-insertions
        /// count.
        /// </summary>
        public HashSet<int> lockedTermIdSet;
        public AutoFillV2Window Owner;
        /// <summary>
        /// Program rank by xmpid. GetProgramRank treats a missing id as 0.5.
        /// </summary>
        public Dictionary<int, decimal> programRankMap;
        public Dictionary<string, HashSet<int>> worstProgramsByChannel;
        /// <summary>
        /// Editable dates per channel key. They drive the day-spread penalty and the channel-day
        /// averages.
        /// </summary>
        public Dictionary<string, List<DateOnly>> editableDatesByChannel;
        public bool ignorePricePerSecond;
        public AutoFillV2Execution execution;
        /// <summary>
        /// Target dictionaries passed to the owner's stats scoring in ScoreAssignments.
        /// </summary>
        public Dictionary<string, decimal> dayTargets;
        public Dictionary<string, decimal> channelDayPartTargets;
        public Dictionary<string, decimal> intervalSpotTargets;
        public AutoFillV2MetricType goalMetric;
        /// <summary>
        /// Heuristic caches. They are valid only as of the last RefreshHeuristics call and are read
        /// by the removal and addition priority scorers.
        /// </summary>
        public Dictionary<string, int> channelDayCountsForHeuristics;
        public Dictionary<string, decimal> channelDayAveragesForHeuristics;
        public decimal globalRankAverageForHeuristics;
        public Dictionary<string, decimal> intervalRankAveragesForHeuristics;
        public decimal currentGoalTotalForHeuristics;
        public AutoFillV2MetricType groupMetric;
        public AutoFillV2MetricType channelMetric;
        /// <summary>
        /// Stats for currentAssignments. RefreshHeuristics reads the goal total from here, so keep
        /// it in step with currentAssignments.
        /// </summary>
        public Dictionary<AutoFillV2MetricType, AutoFillV2Stats> currentStatsByMetric;
        public decimal currentScore;
        public IReadOnlyList<AutoFillV2Candidate> allCandidates;
        public Stopwatch refinementStopwatch;
        public TimeSpan refinementBudget;
        public Dictionary<string, string> channelGroupByKey;

        /// <summary>
        /// Reports how many distinct non-locked term ids currently have assignments, so several
        /// assignments on one term count once.
        /// </summary>
        internal void ReportProgress(string detail)
        {
            if (progress == null)
            {
                return;
            }

            var addedCount = currentAssignments
                .Where(assignment => !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid))
                .Select(assignment => assignment.ScopedTerm.Term.Xmptermid)
                .Distinct()
                .Count();
            progress.Report(("Refining positions", $"{addedCount} Autofill insertions added. {detail}"));
        }

        /// <summary>
        /// Produces one stats entry for every value of the metric type enum, all built over the
        /// same assignment collection by a shared MetricStatsScope.
        /// </summary>
        internal Dictionary<AutoFillV2MetricType, AutoFillV2Stats> BuildStatsByMetric(IReadOnlyCollection<AutoFillV2Assignment> assignments)
        {
            var statsScope = new MetricStatsScope();
            statsScope.Refinement = this;
            statsScope.assignments = assignments;
            return Enum.GetValues(typeof(AutoFillV2MetricType))
                .Cast<AutoFillV2MetricType>()
                .ToDictionary(metric => metric, statsScope.BuildStats);
        }

        internal decimal GetProgramRank(int xmpid)
        {
            // Unknown programs get the neutral midpoint 0.5, so they neither raise nor lower
            // interval rank averages much.
            return programRankMap.GetValueOrDefault(xmpid, 0.5m);
        }

        internal bool IsWorstProgram(AutoFillV2Candidate candidate)
        {
            // False when the channel has no worst-program set at all.
            return worstProgramsByChannel.TryGetValue(candidate.ScopedTerm.ChannelKey, out var worstPrograms)
                   && worstPrograms.Contains(candidate.ScopedTerm.Tuple.MediaPlan.xmpid);
        }

        /// <summary>
        /// Sums three weighted penalties: uneven per-date counts within each channel (weight 320),
        /// uneven counts within each date bucket (weight 1800), and uneven average program rank
        /// across intervals (weight 120). The two date-spread parts apply only when day percentages
        /// are off. The rank part applies only when price per second is not ignored.
        /// </summary>
        internal decimal ScoreBalancePenalty(IReadOnlyCollection<AutoFillV2Assignment> assignments)
        {
            var assignmentsScope = new BalanceAssignmentsScope();
            assignmentsScope.assignments = assignments;
            decimal penalty = default;
            if (!Owner._useDayPercentages)
            {
                // Distinct dates of the owner's scoped terms that pass the balance filter. They
                // are later grouped into buckets.
                var scopedDates = Owner._scopedTerms
                    .Where(IsBalanceScopedTerm)
                    .Select(GetBalanceScopedTermDate)
                    .Distinct()
                    .ToList();
                foreach (var channelDates in editableDatesByChannel)
                {
                    var channelScope = new BalanceChannelScope();
                    channelScope.channelDates = channelDates;
                    var spreadScope = new BalanceSpreadScope();
                    // A channel with a single editable date has nothing to spread across, so it is
                    // skipped.
                    if (channelScope.channelDates.Value.Count > 1)
                    {
                        spreadScope.channelAssignments = assignmentsScope.assignments.Where(channelScope.IsInChannel).ToList();
                        var counts = channelScope.channelDates.Value.Select(spreadScope.CountOnDate).ToList();
                        spreadScope.average = counts.Count == 0 ? 0m : counts.Average(ChannelCountToDecimal);
                        // Each channel's summed deviation from its own per-date average is
                        // weighted by 320.
                        penalty += counts.Sum(spreadScope.GetDeviation) * 320m;
                    }
                }

                // Groups the scoped dates by bucket key, so spreading is judged again inside each
                // bucket with a heavier weight.
                var datesByBucket = scopedDates
                    .GroupBy(GetDateBucketKey)
                    .ToDictionary(GetDateBucketGroupKey, ToDateList);
                foreach (var bucketDates in datesByBucket.Values)
                {
                    if (bucketDates.Count > 1)
                    {
                        foreach (var channelDates in editableDatesByChannel)
                        {
                            var bucketChannelScope = new BucketChannelScope();
                            bucketChannelScope.Assignments = assignmentsScope;
                            bucketChannelScope.channelDates = channelDates;
                            var bucketSpreadScope = new BucketSpreadScope();
                            bucketSpreadScope.Channel = bucketChannelScope;
                            // Restricts the channel's editable dates to those in this bucket. At
                            // least two are needed for a deviation to mean anything.
                            var bucketChannelDates = bucketSpreadScope.Channel.channelDates.Value.Where(bucketDates.Contains).ToList();
                            if (bucketChannelDates.Count > 1)
                            {
                                var counts = bucketChannelDates.Select(bucketSpreadScope.Channel.CountOnDate).ToList();
                                bucketSpreadScope.bucketAverage = counts.Average(BucketCountToDecimal);
                                // Bucket-level deviations weigh 1800, much more than the
                                // whole-range spread, so unevenness within a bucket dominates.
                                penalty += counts.Sum(bucketSpreadScope.GetDeviation) * 1800m;
                            }
                        }
                    }
                }
            }

            if (!ignorePricePerSecond)
            {
                // Average program rank per interval key of the assignments. Unknown programs count
                // as 0.5.
                var intervalRanks = assignmentsScope.assignments
                    .GroupBy(GetAssignmentIntervalKey)
                    .Select(BuildIntervalRank)
                    .ToList();
                if (intervalRanks.Count > 1)
                {
                    var rankScope = new IntervalRankScope();
                    // The global average is the plain mean of the interval averages, not weighted
                    // by assignment count. Example: intervals at 0.4 and 0.8 give 0.6.
                    rankScope.globalAverageRank = intervalRanks.Average(GetIntervalRankValue);
                    penalty += intervalRanks.Sum(rankScope.GetDeviation) * 120m;
                }
            }

            return penalty;
        }

        internal string GetAssignmentIntervalKey(AutoFillV2Assignment assignment)
        {
            return GetIntervalKey(assignment.ScopedTerm.Date, Owner._intervalMode);
        }

        internal ValueHolder<decimal> BuildIntervalRank(IGrouping<string, AutoFillV2Assignment> group)
        {
            return new ValueHolder<decimal>(group.Average(GetAssignmentRank));
        }

        internal decimal GetAssignmentRank(AutoFillV2Assignment assignment)
        {
            return GetProgramRank(assignment.ScopedTerm.Tuple.MediaPlan.xmpid);
        }

        /// <summary>
        /// Runs the execution checkpoint first, when an execution is set. Pass cachedStats only if
        /// it was built from the same assignments: the balance penalty is always recomputed from
        /// the assignments argument, so mismatched stats would mix two states.
        /// </summary>
        internal decimal ScoreAssignments(IReadOnlyCollection<AutoFillV2Assignment> assignments,
            Dictionary<AutoFillV2MetricType, AutoFillV2Stats> cachedStats = null)
        {
            execution?.Checkpoint();
            var statsByMetric = cachedStats ?? BuildStatsByMetric(assignments);
            return Owner.ScoreStats(statsByMetric, dayTargets, channelDayPartTargets, intervalSpotTargets) + ScoreBalancePenalty(assignments);
        }

        /// <summary>
        /// Higher scores mark an assignment as a better one to remove. Besides the stats argument,
        /// it reads the heuristic caches, so call RefreshHeuristics after changing
        /// currentAssignments.
        /// </summary>
        internal decimal ScoreRemovalPriority(AutoFillV2Assignment assignment,
            IReadOnlyCollection<AutoFillV2Assignment> assignments,
            Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
        {
            decimal score = default;
            var goalTotal = statsByMetric[goalMetric].TotalValue;
            var goalValue = assignment.Metrics.GetValue(goalMetric);
            // Only when maximizing and already over the desired total does the assignment's own
            // goal contribution count toward removing it.
            if (Owner._goalDirection == AutoFillV2ConstraintDirection.Maximum && goalTotal > Owner._desiredValue)
            {
                score += goalValue * 50m;
            }

            if (!Owner._useDayPercentages)
            {
                var dayCount = channelDayCountsForHeuristics.GetValueOrDefault(BuildChannelDateKey(assignment.ScopedTerm.ChannelKey, assignment.ScopedTerm.Date));
                var dayAverage = channelDayAveragesForHeuristics.GetValueOrDefault(assignment.ScopedTerm.ChannelKey);
                // Only days above the channel's average count. Example: 3 on a date against an
                // average of 1.5 adds 1.5*80 = 120.
                score += Math.Max(0m, dayCount - dayAverage) * 80m;
            }

            if (!ignorePricePerSecond)
            {
                var intervalKey = GetIntervalKey(assignment.ScopedTerm.Date, Owner._intervalMode);
                var globalAverage = globalRankAverageForHeuristics;
                var intervalAverage = intervalRankAveragesForHeuristics.GetValueOrDefault(intervalKey, globalAverage);
                var rank = GetProgramRank(assignment.ScopedTerm.Tuple.MediaPlan.xmpid);
                // If this interval's average rank is below the global average, low-rank programs
                // score higher through (1 - rank). Otherwise high-rank programs do. Example:
                // global 0.6, interval 0.4, rank 0.2 gives 0.2*0.8*100 = 16.
                score += intervalAverage < globalAverage
                    ? (globalAverage - intervalAverage) * (1m - rank) * 100m
                    : (intervalAverage - globalAverage) * rank * 100m;
            }

            return score;
        }

        /// <summary>
        /// Mirror of ScoreRemovalPriority with different weights: favors candidates that add goal
        /// value while it is still needed, fill days below the channel average, and move interval
        /// rank averages toward the global one.
        /// </summary>
        internal decimal ScoreAdditionPriority(AutoFillV2Candidate candidate, IReadOnlyCollection<AutoFillV2Assignment> assignments)
        {
            decimal score = default;
            // Goal value counts unless the direction is Maximum and the current total has already
            // reached the desired value.
            if (Owner._goalDirection != AutoFillV2ConstraintDirection.Maximum || currentGoalTotalForHeuristics < Owner._desiredValue)
            {
                score += candidate.Metrics.GetValue(goalMetric) * 5m;
            }

            if (!Owner._useDayPercentages)
            {
                var dayAverage = channelDayAveragesForHeuristics.GetValueOrDefault(candidate.ScopedTerm.ChannelKey);
                var dayCount = channelDayCountsForHeuristics.GetValueOrDefault(BuildChannelDateKey(candidate.ScopedTerm.ChannelKey, candidate.ScopedTerm.Date));
                score += Math.Max(0m, dayAverage - dayCount) * 60m;
            }

            if (!ignorePricePerSecond)
            {
                var intervalKey = GetIntervalKey(candidate.ScopedTerm.Date, Owner._intervalMode);
                var globalAverage = globalRankAverageForHeuristics;
                var intervalAverage = intervalRankAveragesForHeuristics.GetValueOrDefault(intervalKey, globalAverage);
                var rank = GetProgramRank(candidate.ScopedTerm.Tuple.MediaPlan.xmpid);
                // Opposite condition to the removal score. Example: interval 0.8, global 0.6, rank
                // 0.3 gives 0.2*0.7*120 = 16.8.
                score += intervalAverage > globalAverage
                    ? (intervalAverage - globalAverage) * (1m - rank) * 120m
                    : (globalAverage - intervalAverage) * rank * 120m;
            }

            return score;
        }

        internal bool IsBelowGoal(IReadOnlyDictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
        {
            // A maximum goal or a non-positive desired value never counts as below goal.
            if (Owner._goalDirection == AutoFillV2ConstraintDirection.Maximum || Owner._desiredValue <= 0m)
            {
                return false;
            }

            return statsByMetric[goalMetric].TotalValue < Owner._desiredValue;
        }

        internal bool HasUnmetMinimum(IReadOnlyDictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
        {
            if (Owner._useGroupPercentages)
            {
                foreach (var groupRow in Owner._groupRows)
                {
                    if (groupRow.Direction == AutoFillV2ConstraintDirection.Minimum)
                    {
                        // Group target as a percentage of the effective metric target. Example:
                        // 1000 at 25% is 250. The 0.0001 tolerance below keeps tiny decimal
                        // shortfalls from counting as unmet.
                        var target = Owner.GetEffectiveTargetValueForMetric(groupMetric) * groupRow.Percentage / 100m;
                        if (statsByMetric[groupMetric].GroupValues.GetValueOrDefault(groupRow.Key) + 0.0001m < target)
                        {
                            return true;
                        }
                    }
                }
            }

            if (Owner._useChannelPercentages)
            {
                foreach (var channelRow in Owner._channelRows)
                {
                    if (channelRow.Direction == AutoFillV2ConstraintDirection.Minimum)
                    {
                        var groupValue = statsByMetric[channelMetric].GroupValues.GetValueOrDefault(channelRow.GroupKey);
                        // Channel share is its value as a percentage of its group's value. A group
                        // total of zero or less gives 0%, so any positive minimum counts as unmet.
                        var channelPercentage = groupValue <= 0m
                            ? 0m
                            : statsByMetric[channelMetric].ChannelValues.GetValueOrDefault(channelRow.Key) / groupValue * 100m;
                        if (channelPercentage + 0.0001m < channelRow.Percentage)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds every heuristic cache from currentAssignments and currentStatsByMetric. It must
        /// run after either changes, before the priority scorers are used.
        /// </summary>
        internal void RefreshHeuristics()
        {
            currentGoalTotalForHeuristics = currentStatsByMetric[goalMetric].TotalValue;
            channelDayCountsForHeuristics = currentAssignments
                .GroupBy(GetAssignmentChannelDateKey)
                .ToDictionary(GetAssignmentGroupKey, CountGroupAssignments);
            channelDayAveragesForHeuristics = editableDatesByChannel.ToDictionary(GetEntryChannelKey, GetChannelDayAverage);
            if (!ignorePricePerSecond)
            {
                intervalRankAveragesForHeuristics = currentAssignments
                    .GroupBy(GetHeuristicIntervalKey)
                    .ToDictionary(GetIntervalGroupKey, GetIntervalAverageRank);
                // An empty interval map gives 0 instead of letting Average throw on an empty
                // sequence.
                globalRankAverageForHeuristics = intervalRankAveragesForHeuristics.Count == 0
                    ? 0m
                    : intervalRankAveragesForHeuristics.Values.Average();
                return;
            }

            // With price per second ignored, the rank caches are cleared, so stale values cannot
            // leak into later scoring.
            intervalRankAveragesForHeuristics = new Dictionary<string, decimal>();
            globalRankAverageForHeuristics = default;
        }

        /// <summary>
        /// Total assignments on the channel divided by its number of editable dates. Example: 6
        /// assignments over 4 dates gives 1.5. No editable dates gives 0.
        /// </summary>
        internal decimal GetChannelDayAverage(KeyValuePair<string, List<DateOnly>> channelEntry)
        {
            if (channelEntry.Value.Count <= 0)
            {
                return 0m;
            }

            return (decimal)currentAssignments.Count(assignment => assignment.ScopedTerm.ChannelKey == channelEntry.Key)
                   / channelEntry.Value.Count;
        }

        internal string GetHeuristicIntervalKey(AutoFillV2Assignment assignment)
        {
            return GetIntervalKey(assignment.ScopedTerm.Date, Owner._intervalMode);
        }

        internal decimal GetIntervalAverageRank(IGrouping<string, AutoFillV2Assignment> group)
        {
            return group.Average(GetHeuristicAssignmentRank);
        }

        internal decimal GetHeuristicAssignmentRank(AutoFillV2Assignment assignment)
        {
            return GetProgramRank(assignment.ScopedTerm.Tuple.MediaPlan.xmpid);
        }

        /// <summary>
        /// Returns one pair per bucket date in the given order. Dates with no assignment on the
        /// channel get 0. Each date rescans all current assignments.
        /// </summary>
        internal List<(DateOnly, int)> CountAssignmentsByDate(string channelKey, IReadOnlyCollection<DateOnly> bucketDates)
        {
            return bucketDates
                .Select(date => (date, currentAssignments.Count(assignment =>
                    assignment.ScopedTerm.ChannelKey == channelKey && assignment.ScopedTerm.Date == date)))
                .ToList();
        }
    }
}
