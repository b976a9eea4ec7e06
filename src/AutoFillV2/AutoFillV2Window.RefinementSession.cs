/*
 * Refines an automatically filled plan by trying small moves of spots between dates and keeping
 * the first move that lowers both a date-balance penalty and the plan's score plus that penalty. A
 * session holds the current assignments, their per-metric stats and their score; Score must set
 * these, and BeginRefinement must then record the seed goal and interval gaps, before the search
 * methods run. TryRepairChannelDayBucket moves one spot of one channel, while
 * RefinePairSwapWithinBudget moves spots of two channels in opposite directions at once. Both rank
 * spots to remove with GetRemovalPenalty, take replacements from GetRefinementReplacementOptions
 * and pass each trial plan to TryApplyRefinementCandidateSet, which writes an accepted plan into
 * the shared list and stats map. A stopwatch checked against a time budget ends the search.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window
    {
        private sealed partial class RefinementSession
        {
            /// <summary>
            /// The primary channel loses a spot on a busy date and gains one on a quiet date, while
            /// a partner channel loses one on that quiet date and gains one on that busy date, so
            /// the two channels' combined count on each date stays the same. Returns true as soon
            /// as one such pair is applied, and false otherwise.
            /// </summary>
            internal bool RefinePairSwapWithinBudget(IReadOnlyCollection<string> channelKeys, IReadOnlyCollection<DateOnly> bucketDates, string groupKey)
            {
                // A partner needs a second channel, so one channel or a spent budget ends the call
                // at once.
                if (refinementStopwatch.Elapsed >= refinementBudget || channelKeys.Count <= 1)
                {
                    return false;
                }

                // Earlier accepted moves change the plan, so the day counts and rank averages that
                // GetRemovalPenalty reads are recounted first.
                ResetRefinementAnchor();
                // Once refinement has cut the goal gap or the interval gap by more than 0.01 below
                // the seed values, replacements no longer have to pass the low-confidence weekly
                // cap.
                var relaxLowConfidenceWeeklyCap = RefinementMadeMeaningfulImprovement(currentStatsByMetric) ||
                                                  HasMeaningfulIntervalImprovement(currentStatsByMetric);
                // Term ids already in the plan; the replacement options exclude them, so a term is
                // never booked twice.
                var currentBlockIds = currentAssignments.Select(static x => x.ScopedTerm.Term.Xmptermid).ToHashSet();
                // Channels with fewer than two bucket dates are dropped; the rest are ranked by
                // how far the busiest date exceeds the mean and the first 8 kept. Example: counts
                // 5, 1 and 3 give an average of 3 and a spread of 5 - 3 = 2.
                var overConcentrated = channelKeys.Select(channelKey =>
                {
                    List<(DateOnly Date, int Count)> counts = GetBucketCounts(channelKey, bucketDates);
                    if (counts.Count <= 1)
                    {
                        return null;
                    }

                    return new
                    {
                        ChannelKey = channelKey,
                        Counts = counts,
                        Average = counts.Average(static item => (decimal)item.Count),
                        MinCount = counts.Min(static item => item.Count),
                        MaxCount = counts.Max(static item => item.Count),
                        Penalty = ChannelDateBalanceCost(currentAssignments, channelKey, bucketDates)
                    };
                }).Where(static item => item is not null).Select(static item => item!).OrderByDescending(static item => item.MaxCount - item.Average).Take(8).ToList();
                foreach (var primary in overConcentrated)
                {
                    // Dates above the average, or at the maximum when all counts are equal, are
                    // the busy ones; ordered by DailyGapBeyondTolerance, then by higher count,
                    // then by earlier date, up to three are kept. The quiet dates mirror this with
                    // lower counts first.
                    var overDates = primary.Counts.Where(item => item.Count > primary.Average || item.Count == primary.MaxCount).OrderByDescending(item => DailyGapBeyondTolerance(item.Count, primary.Average, 1m)).ThenByDescending(static item => item.Count).ThenBy(static item => item.Date).Take(3).ToList();
                    var underDates = primary.Counts.Where(item => item.Count < primary.Average || item.Count == primary.MinCount).OrderByDescending(item => DailyGapBeyondTolerance(item.Count, primary.Average, 1m)).ThenBy(static x => x.Count).ThenBy(static x => x.Date).Take(3).ToList();
                    foreach (var overDate in overDates)
                    {
                        foreach (var underDate in underDates)
                        {
                            // With a gap of one or none, moving a spot only swaps which date is
                            // heavier: 4 and 3 become 3 and 4.
                            if (overDate.Date == underDate.Date || overDate.Count - underDate.Count <= 1)
                            {
                                continue;
                            }

                            // Up to five unlocked primary spots on the busy date, those with the
                            // highest removal penalty first.
                            var primaryRemovables = currentAssignments.Where(assignment => assignment.ScopedTerm.ChannelKey == primary.ChannelKey && assignment.ScopedTerm.Date == overDate.Date && !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid)).OrderByDescending(assignment => GetRemovalPenalty(assignment, currentAssignments, currentStatsByMetric)).Take(5).ToList();
                            // A partner must be heavy on the primary's quiet day and light on
                            // its busy day by more than one, so its opposite move evens out its
                            // own days instead of crowding them.
                            var partners = overConcentrated.Where(other => other.ChannelKey != primary.ChannelKey).Select(other => new { Other = other, OtherOverCount = other.Counts.First(item => item.Date == overDate.Date).Count, OtherUnderCount = other.Counts.First(item => item.Date == underDate.Date).Count }).Where(static item => item.OtherUnderCount - item.OtherOverCount > 1).OrderByDescending(static item => item.OtherUnderCount - item.OtherOverCount).ThenByDescending(static item => item.Other.Penalty).Take(5).ToList();

                            // Every partner is tried in order of the largest opposite gap first,
                            // then its own higher balance penalty.
                            foreach (var partnerPair in partners)
                            {
                                var partner = partnerPair.Other;
                                // Unlocked partner spots on the quiet date, up to five, with the
                                // highest removal penalty first.
                                var partnerRemovable = currentAssignments.Where(assignment => assignment.ScopedTerm.ChannelKey == partner.ChannelKey && assignment.ScopedTerm.Date == underDate.Date && !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid)).OrderByDescending(assignment => GetRemovalPenalty(assignment, currentAssignments, currentStatsByMetric)).Take(5).ToList();
                                foreach (var primaryRemoval in primaryRemovables)
                                {
                                    // Options depend on the removed spot, through its spot code
                                    // and the weekly cap, so they are fetched once per removal.
                                    var primaryRemovalOptions = GetRefinementReplacementOptions(primary.ChannelKey, underDate.Date, primaryRemoval, currentBlockIds, relaxLowConfidenceWeeklyCap);
                                    foreach (var partnerRemoval in partnerRemovable)
                                    {
                                        var partnerReplacementOptions = GetRefinementReplacementOptions(partner.ChannelKey, overDate.Date, partnerRemoval, currentBlockIds, relaxLowConfidenceWeeklyCap);
                                        foreach (var primaryReplacement in primaryRemovalOptions)
                                        {
                                            foreach (var partnerReplacement in partnerReplacementOptions)
                                            {
                                                // The two replacements must be different terms, or
                                                // one term would be booked twice.
                                                if (primaryReplacement.ScopedTerm.Term.Xmptermid == partnerReplacement.ScopedTerm.Term.Xmptermid)
                                                {
                                                    continue;
                                                }

                                                // A replacement may reuse the term of either removed
                                                // spot, since that term is freed; any other term
                                                // still in the plan is refused.
                                                var postRemovalIds = new HashSet<int> { primaryRemoval.ScopedTerm.Term.Xmptermid, partnerRemoval.ScopedTerm.Term.Xmptermid };
                                                if ((!postRemovalIds.Contains(primaryReplacement.ScopedTerm.Term.Xmptermid) &&
                                                     currentBlockIds.Contains(primaryReplacement.ScopedTerm.Term.Xmptermid)) ||
                                                    (!postRemovalIds.Contains(partnerReplacement.ScopedTerm.Term.Xmptermid) &&
                                                     currentBlockIds.Contains(partnerReplacement.ScopedTerm.Term.Xmptermid)))
                                                {
                                                    continue;
                                                }

                                                // Both channel penalties were measured on the plan
                                                // as it stood at the start of this call, which is
                                                // still the current plan because any accepted change
                                                // returns at once. The group or whole-date balance
                                                // is added at a weight of 0.20.
                                                var currentPenalty = primary.Penalty + partnerPair.Other.Penalty;
                                                if (!string.IsNullOrWhiteSpace(groupKey))
                                                {
                                                    currentPenalty += GroupDateBalanceCost(currentAssignments, groupKey, bucketDates) * 0.20m;
                                                }
                                                else
                                                {
                                                    currentPenalty += DateBalanceCost(currentAssignments, bucketDates) * 0.20m;
                                                }

                                                // Removals are matched by reference, so only those
                                                // two exact assignment objects leave the trial plan;
                                                // the replacements enter through Clone.
                                                var candidateAssignments = currentAssignments.Where(assignment => !ReferenceEquals(assignment, primaryRemoval) && !ReferenceEquals(assignment, partnerRemoval)).ToList();
                                                candidateAssignments.Add(Clone(primaryReplacement));
                                                candidateAssignments.Add(Clone(partnerReplacement));
                                                // Built the same way as the current penalty, for the
                                                // same two channels, so the two values are
                                                // comparable.
                                                var candidatePenalty = ChannelDateBalanceCost(candidateAssignments, primary.ChannelKey, bucketDates) + ChannelDateBalanceCost(candidateAssignments, partner.ChannelKey, bucketDates);
                                                if (!string.IsNullOrWhiteSpace(groupKey))
                                                {
                                                    candidatePenalty += GroupDateBalanceCost(candidateAssignments, groupKey, bucketDates) * 0.20m;
                                                }
                                                else
                                                {
                                                    candidatePenalty += DateBalanceCost(candidateAssignments, bucketDates) * 0.20m;
                                                }

                                                // After an accepted change, the cached counts,
                                                // penalties and option lists describe the old plan,
                                                // so the search must end here rather than keep
                                                // going.
                                                if (TryApplyRefinementCandidateSet(candidateAssignments, currentPenalty, candidatePenalty, 720m))
                                                {
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when no pair passed, or when the budget ran out and the options came
                // back empty.
                return false;
            }

            /// <summary>
            /// Supplies the stats, scoring, goal settings and interval mode that every check here
            /// reads.
            /// </summary>
            internal AutoFillV2Window Owner;
            /// <summary>
            /// The pool that all replacement options are drawn from.
            /// </summary>
            internal IReadOnlyList<AutoFillV2Candidate> allCandidates;
            /// <summary>
            /// The plan under refinement; TryApplyRefinementCandidateSet replaces its contents in
            /// place.
            /// </summary>
            internal List<AutoFillV2Assignment> currentAssignments;
            internal Dictionary<AutoFillV2MetricType, AutoFillV2Stats> currentStatsByMetric;
            /// <summary>
            /// Score of the current plan; every trial score is compared against it.
            /// </summary>
            internal decimal currentScore;
            /// <summary>
            /// Terms in this set are never picked for removal and are not counted as added in
            /// Report.
            /// </summary>
            internal HashSet<int> lockedTermIdSet;
            /// <summary>
            /// Together with refinementBudget this bounds the search; once Elapsed reaches the
            /// budget, no further option is offered and no new search starts.
            /// </summary>
            internal Stopwatch refinementStopwatch;
            internal TimeSpan refinementBudget;
            /// <summary>
            /// Checkpoint is called on it at each search step when it is set.
            /// </summary>
            internal AutoFillV2Execution execution;
            /// <summary>
            /// When true, the price cap on added spots, price ordering of options and the rank
            /// terms of the removal penalty are all switched off.
            /// </summary>
            internal bool ignorePricePerSecond;
            internal AutoFillV2MetricType goalMetric;
            /// <summary>
            /// Rank per program xmpid, read through GetProgramRank.
            /// </summary>
            internal Dictionary<int, decimal> programRankMap;
            /// <summary>
            /// Its keys are the only channels that get a day average; each average is the channel's
            /// spot count divided by its number of editable dates.
            /// </summary>
            internal Dictionary<string, List<DateOnly>> editableDatesByChannel;
            /// <summary>
            /// Targets passed to Owner.ScoreStats whenever a plan is scored.
            /// </summary>
            internal Dictionary<string, decimal> dayTargets, channelDayPartTargets, intervalSpotTargets;
            /// <summary>
            /// These heuristics caches are filled by ResetRefinementAnchor and read only by
            /// GetRemovalPenalty.
            /// </summary>
            internal Dictionary<string, int> channelDayCountsForHeuristics;
            internal Dictionary<string, decimal> channelDayAveragesForHeuristics, intervalRankAveragesForHeuristics;
            internal decimal globalRankAverageForHeuristics;
            /// <summary>
            /// Set once by BeginRefinement; the two improvement tests compare against them.
            /// </summary>
            private decimal seedGoalGap, seedIntervalGap;

            /// <summary>
            /// Stats for every metric type of the enum, each computed by Owner.CalculateStats with
            /// the owner's interval mode.
            /// </summary>
            internal Dictionary<AutoFillV2MetricType, AutoFillV2Stats> BuildStatsByMetric(IReadOnlyCollection<AutoFillV2Assignment> assignments)
            {
                return Enum.GetValues<AutoFillV2MetricType>()
                    .ToDictionary(metric => metric, metric => Owner.CalculateStats(assignments, Owner._intervalMode, metric));
            }

            /// <summary>
            /// Takes the plan as the current one and scores it. The plan list and stats map are
            /// kept as objects: an accepted change is written into them, so the caller's references
            /// always show the refined plan.
            /// </summary>
            internal RefinementSession Score(List<AutoFillV2Assignment> assignments, Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
            {
                currentAssignments = assignments;
                currentStatsByMetric = statsByMetric;
                // The current score is computed from the supplied stats, so they must belong to
                // these assignments.
                currentScore = Owner.ScoreStats(statsByMetric, dayTargets, channelDayPartTargets, intervalSpotTargets);
                return this;
            }

            internal decimal GetChannelDayPenalty(string channelKey, IReadOnlyCollection<DateOnly> bucketDates)
            {
                return ChannelDateBalanceCost(currentAssignments, channelKey, bucketDates);
            }

            internal decimal GetChannelGroupPenalty(IReadOnlyCollection<string> channelKeys, IReadOnlyCollection<DateOnly> bucketDates)
            {
                // Sum of each channel's own balance cost on the current plan; an empty key set
                // gives 0.
                return channelKeys.Sum(channelKey => ChannelDateBalanceCost(currentAssignments, channelKey, bucketDates));
            }

            internal void Report(IProgress<(string Title, string Detail)> progress, string detail)
            {
                // Counts distinct unlocked term ids, so locked terms never count as added.
                var addedCount = currentAssignments
                    .Where(assignment => !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid))
                    .Select(assignment => assignment.ScopedTerm.Term.Xmptermid)
                    .Distinct()
                    .Count();
                // A null progress is skipped; the title is fixed and only the detail varies.
                progress?.Report(("Refining positions", $"{addedCount} Autofill insertions added. {detail}"));
            }

            /// <summary>
            /// Remembers the goal and interval gaps of the plan refinement starts from; later
            /// improvements are measured against them.
            /// </summary>
            internal void BeginRefinement()
            {
                // Reads currentStatsByMetric, so Score must have run before this.
                seedGoalGap = Owner.GoalGap(currentStatsByMetric[goalMetric].TotalValue);
                seedIntervalGap = GetIntervalGap(currentStatsByMetric);
                ResetRefinementAnchor();
            }

            private decimal GetIntervalGap(Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
            {
                // Average gap between the interval spot values of the metric that
                // Owner.GetTableMetric(6) selects and intervalSpotTargets.
                return Owner.AverageTargetGap(statsByMetric[Owner.GetTableMetric(6)].IntervalSpotValues, intervalSpotTargets);
            }

            internal bool RefinementMadeMeaningfulImprovement(Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
            {
                // The gap must drop by more than 0.01: with a seed of 1.00, a gap of 0.99 fails
                // (1.00 is not below 1.00) and 0.98 passes.
                return Owner.GoalGap(statsByMetric[goalMetric].TotalValue) + 0.01m < seedGoalGap;
            }

            internal bool HasMeaningfulIntervalImprovement(Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
            {
                // Counts only when interval spot percentages are in use; otherwise it is always
                // false.
                return Owner._useIntervalSpotPercentages && GetIntervalGap(statsByMetric) + 0.01m < seedIntervalGap;
            }

            /// <summary>
            /// Recounts the day counts, day averages and price-rank averages of the current plan,
            /// which the removal penalties read.
            /// </summary>
            internal void ResetRefinementAnchor()
            {
                // Spots per channel and date, keyed by BalanceKey.
                channelDayCountsForHeuristics = currentAssignments
                    .GroupBy(assignment => BalanceKey(assignment.ScopedTerm.ChannelKey, assignment.ScopedTerm.Date))
                    .ToDictionary(group => group.Key, group => group.Count());
                // A channel with no editable dates gets an average of 0 instead of a division by
                // zero. Example: 6 spots over 3 dates give 2.
                channelDayAveragesForHeuristics = editableDatesByChannel.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value.Count == 0 ? 0m : (decimal)currentAssignments.Count(assignment => assignment.ScopedTerm.ChannelKey == entry.Key) / entry.Value.Count);
                // Mean program rank per interval; when price is ignored the map stays empty, so
                // the global average below becomes 0.
                intervalRankAveragesForHeuristics = ignorePricePerSecond
                    ? new Dictionary<string, decimal>()
                    : currentAssignments
                        .GroupBy(assignment => GetIntervalKey(assignment.ScopedTerm.Date, Owner._intervalMode))
                        .ToDictionary(group => group.Key, group => group.Average(assignment => GetProgramRank(assignment.ScopedTerm.Tuple.MediaPlan.xmpid)));
                // A plain mean of the interval means, so a small interval weighs as much as a
                // large one.
                globalRankAverageForHeuristics = intervalRankAveragesForHeuristics.Count == 0 ? 0m : intervalRankAveragesForHeuristics.Values.Average();
            }

            // A program missing from the rank map gets the neutral rank 0.5.
            private decimal GetProgramRank(int xmpid) => programRankMap.GetValueOrDefault(xmpid, 0.5m);

            internal List<(DateOnly Date, int Count)> GetBucketCounts(string channelKey, IReadOnlyCollection<DateOnly> bucketDates)
            {
                // Every bucket date is listed, including those with zero assignments.
                return bucketDates
                    .Select(date => (date, currentAssignments.Count(assignment =>
                        assignment.ScopedTerm.ChannelKey == channelKey && assignment.ScopedTerm.Date == date)))
                    .ToList();
            }

            /// <summary>
            /// Higher means a better assignment to move: one over a Maximum goal, on a day above
            /// its channel's average, or with a price rank that pulls its interval away from the
            /// plan's average rank.
            /// </summary>
            internal decimal GetRemovalPenalty(AutoFillV2Assignment assignment, IReadOnlyCollection<AutoFillV2Assignment> assignments, Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric)
            {
                // The three terms below add up; the one with the largest value mostly decides
                // which spot goes first.
                var score = 0m;
                // Only while a Maximum goal is exceeded do spots with more goal value score
                // higher, at 50 per unit.
                if (Owner._goalDirection == AutoFillV2ConstraintDirection.Maximum && statsByMetric[goalMetric].TotalValue > Owner._desiredValue)
                {
                    score += assignment.Metrics.GetValue(goalMetric) * 50m;
                }

                // Each spot above the channel's daily average adds 80. Example: 5 spots on a day
                // against an average of 3 adds (5 - 3) * 80 = 160; a day at or below the average
                // adds nothing.
                var dayCount = channelDayCountsForHeuristics.GetValueOrDefault(BalanceKey(assignment.ScopedTerm.ChannelKey, assignment.ScopedTerm.Date));
                score += Math.Max(0m, dayCount - channelDayAveragesForHeuristics.GetValueOrDefault(assignment.ScopedTerm.ChannelKey)) * 80m;

                if (!ignorePricePerSecond)
                {
                    var globalAverage = globalRankAverageForHeuristics;
                    var intervalAverage = intervalRankAveragesForHeuristics.GetValueOrDefault(GetIntervalKey(assignment.ScopedTerm.Date, Owner._intervalMode), globalAverage);
                    var rank = GetProgramRank(assignment.ScopedTerm.Tuple.MediaPlan.xmpid);
                    // When an interval's average rank is below the global one, low-ranked programs
                    // score higher, since removing them raises that average; otherwise high-ranked
                    // ones do. Example: global 0.5, interval 0.3, rank 0.2 gives 0.2 * 0.8 * 100 =
                    // 16. An interval missing from the map falls back to the global average and
                    // adds 0.
                    score += intervalAverage < globalAverage
                        ? (globalAverage - intervalAverage) * (1m - rank) * 100m
                        : (intervalAverage - globalAverage) * rank * 100m;
                }

                return score;
            }

            /// <summary>
            /// Free terms of the channel on the target date that may take a spot: no zero target
            /// blocks them and, unless relaxed, the low-confidence weekly cap still fits once the
            /// removed assignment is gone. The removed spot's code comes first, then the cheaper.
            /// </summary>
            internal List<AutoFillV2Candidate> GetRefinementReplacementOptions(string channelKey, DateOnly targetDate, AutoFillV2Assignment removal, HashSet<int> currentBlockIds, bool relaxLowConfidenceWeeklyCap)
            {
                // Checkpoint runs before the budget test on each call.
                execution?.Checkpoint();
                // Once the time budget is spent no option is offered, so the search loops run out.
                if (refinementStopwatch.Elapsed >= refinementBudget)
                {
                    return new List<AutoFillV2Candidate>();
                }

                // Ties after spot code and price are broken by TermIndex, and at most four options
                // are returned; the removed assignment is passed to the weekly cap check so its
                // spot does not count against it.
                return allCandidates
                    .Where(candidate => candidate.ScopedTerm.ChannelKey == channelKey
                        && candidate.ScopedTerm.Date == targetDate
                        && !currentBlockIds.Contains(candidate.ScopedTerm.Term.Xmptermid)
                        && !Owner.ViolatesHardZeroRule(candidate.ScopedTerm, candidate.Spotcode)
                        && (relaxLowConfidenceWeeklyCap || WouldFitWeekCapacityForLowConfidenceAmr(candidate, currentAssignments, removal)))
                    .OrderBy(candidate => candidate.Spotcode == removal.Spotcode ? 0 : 1)
                    .ThenBy(candidate => ignorePricePerSecond ? 0m : candidate.ScopedTerm.PricePerSecond)
                    .ThenBy(candidate => candidate.ScopedTerm.TermIndex)
                    .Take(4)
                    .ToList();
            }

            /// <summary>
            /// Accepts a changed plan only when its balance penalty drops, no added spot costs more
            /// than 20% over the dearest removed one (unless price is ignored), the goal is neither
            /// pushed over a Maximum nor dropped below a target already reached, and the score plus
            /// the weighted penalty falls. The plan and stats are then updated in place.
            /// </summary>
            internal bool TryApplyRefinementCandidateSet(List<AutoFillV2Assignment> candidateAssignments, decimal currentPenalty, decimal candidatePenalty, decimal penaltyWeight)
            {
                // Cheap tests come first; the stats for all metrics are only built once the
                // penalty and price tests pass.
                execution?.Checkpoint();
                // The penalty must fall by more than 0.0001, so equal or rising penalties are
                // refused.
                if (candidatePenalty + 0.0001m >= currentPenalty)
                {
                    return false;
                }

                // Removed and added spots are found with Except between the current plan and the
                // trial plan. Example of the price rule: when the dearest removed spot costs 10
                // per second, an added one may cost up to 12.
                var removed = currentAssignments.Except(candidateAssignments).ToList();
                var added = candidateAssignments.Except(currentAssignments).ToList();
                if (!ignorePricePerSecond && removed.Count > 0
                    && added.Any(item => item.ScopedTerm.PricePerSecond > removed.Max(r => r.ScopedTerm.PricePerSecond) * 1.2m))
                {
                    return false;
                }

                var trialStats = BuildStatsByMetric(candidateAssignments);
                var metricValue = trialStats[goalMetric].TotalValue;
                // A Maximum goal may not be exceeded, and a total that already reached the desired
                // value may not fall below it.
                if ((Owner._goalDirection == AutoFillV2ConstraintDirection.Maximum && metricValue > Owner._desiredValue)
                    || (currentStatsByMetric[goalMetric].TotalValue >= Owner._desiredValue && metricValue < Owner._desiredValue))
                {
                    return false;
                }

                var trialScore = Owner.ScoreStats(trialStats, dayTargets, channelDayPartTargets, intervalSpotTargets);
                // Score and weighted penalty are traded together, so a worse score can pass if the
                // penalty falls enough. Example: weight 800, current score 100 with penalty 2
                // gives 1700; trial score 105 with penalty 1 gives 905, which is accepted.
                if (trialScore + candidatePenalty * penaltyWeight + 0.0001m >= currentScore + currentPenalty * penaltyWeight)
                {
                    return false;
                }

                // The list and the map are updated in place rather than replaced, so references
                // held by the caller follow the change.
                currentAssignments.Clear();
                currentAssignments.AddRange(candidateAssignments);
                foreach (var metric in trialStats.Keys)
                {
                    currentStatsByMetric[metric] = trialStats[metric];
                }

                // The score is set only after the plan and stats have changed, keeping the three
                // consistent.
                currentScore = trialScore;
                return true;
            }

            /// <summary>
            /// Moves one spot of a channel from a busy date of the bucket to a quiet one, where the
            /// counts differ by at least two. The group's spread counts at 0.35 of the channel's.
            /// </summary>
            internal bool TryRepairChannelDayBucket(string channelKey, string groupKey, IReadOnlyCollection<DateOnly> bucketDates)
            {
                execution?.Checkpoint();
                if (refinementStopwatch.Elapsed >= refinementBudget)
                {
                    return false;
                }

                var counts = GetBucketCounts(channelKey, bucketDates);
                // The busiest and quietest dates must differ by at least two. Example: counts 4, 2
                // and 3 pass; 3, 2 and 3 do not.
                if (counts.Count <= 1 || counts.Max(item => item.Count) - counts.Min(item => item.Count) <= 1)
                {
                    return false;
                }

                // Recounted because previous calls may have changed the plan.
                ResetRefinementAnchor();
                var relaxLowConfidenceWeeklyCap = RefinementMadeMeaningfulImprovement(currentStatsByMetric) ||
                                                  HasMeaningfulIntervalImprovement(currentStatsByMetric);
                var currentBlockIds = currentAssignments.Select(item => item.ScopedTerm.Term.Xmptermid).ToHashSet();
                var average = counts.Average(item => (decimal)item.Count);
                var minCount = counts.Min(item => item.Count);
                // Measured once against the plan as it stands; any accepted move ends the call, so
                // it does not go stale.
                var currentPenalty = ChannelDateBalanceCost(currentAssignments, channelKey, bucketDates)
                    + GroupDateBalanceCost(currentAssignments, groupKey, bucketDates) * 0.35m;
                // Busy dates lie above the average, busiest first then earliest; quiet dates lie
                // below it or at the minimum, quietest first; three of each at most.
                var overDates = counts.Where(item => item.Count > average).OrderByDescending(item => item.Count).ThenBy(item => item.Date).Take(3).ToList();
                var underDates = counts.Where(item => item.Count < average || item.Count == minCount).OrderBy(item => item.Count).ThenBy(item => item.Date).Take(3).ToList();
                foreach (var overDate in overDates)
                {
                    foreach (var underDate in underDates)
                    {
                        // A gap of one or less would only swap which date is heavier.
                        if (overDate.Count - underDate.Count <= 1)
                        {
                            continue;
                        }

                        // Up to five unlocked spots on the busy date, those with the highest
                        // removal penalty first.
                        var removables = currentAssignments
                            .Where(assignment => assignment.ScopedTerm.ChannelKey == channelKey && assignment.ScopedTerm.Date == overDate.Date && !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid))
                            .OrderByDescending(assignment => GetRemovalPenalty(assignment, currentAssignments, currentStatsByMetric))
                            .Take(5)
                            .ToList();
                        foreach (var removal in removables)
                        {
                            foreach (var replacement in GetRefinementReplacementOptions(channelKey, underDate.Date, removal, currentBlockIds, relaxLowConfidenceWeeklyCap))
                            {
                                // The removal is matched by reference, so only that one assignment
                                // object leaves the trial plan.
                                var candidateAssignments = currentAssignments.Where(assignment => !ReferenceEquals(assignment, removal)).ToList();
                                candidateAssignments.Add(Clone(replacement));
                                var candidatePenalty = ChannelDateBalanceCost(candidateAssignments, channelKey, bucketDates)
                                    + GroupDateBalanceCost(candidateAssignments, groupKey, bucketDates) * 0.35m;
                                // The first accepted move ends the call, since the counts and
                                // options above then describe the old plan.
                                if (TryApplyRefinementCandidateSet(candidateAssignments, currentPenalty, candidatePenalty, 800m))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                // Reached when no move passed or the budget ran out during the search.
                return false;
            }
        }
    }
}
