/*
 * Evens out how one channel's spots are spread across weeks, with each week keyed by its Monday.
 * TryImproveAssignmentSpread pairs the heaviest weeks with the lightest ones. For each spot it
 * could remove from a heavy week, it tries replacements from GetSpreadReplacementCandidates in the
 * light week. Each trial list is scored, and TryAcceptSpreadRefinement decides whether to keep it.
 * Only an accepted trial changes the shared currentAssignments, currentStatsByMetric and
 * currentScore, and the first accepted swap returns true.
 */
using CampaignEditor.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    private sealed partial class RefinementScope
    {
        internal bool TryImproveAssignmentSpread(string channelKey, string groupKey, IReadOnlyCollection<DateOnly> bucketDates)
        {
            execution?.Checkpoint();
            // Once the scope's refinement time budget is used up, the method gives up without
            // changing anything.
            if (refinementStopwatch.Elapsed >= refinementBudget)
            {
                return false;
            }

            var usageByMonday = GetWeeklyGroupUsage(channelKey, bucketDates);

            // With only one week there is nothing to balance it against.
            if (usageByMonday.Count <= 1)
            {
                return false;
            }

            var average = usageByMonday.Average(item => (decimal)item.Count);
            var minCount = usageByMonday.Min(item => item.Count);
            var maxCount = usageByMonday.Max(item => item.Count);
            // For example, week counts 3, 4, 4 differ by 1 and count as already even, while counts
            // 2 and 5 differ by 3 and go on.
            if (maxCount - minCount <= 1)
            {
                return false;
            }

            // The baseline uses the same weighted formula as each trial: placement at full weight,
            // group grouping at 0.35 and time variance at 0.15. This lets the two totals be
            // compared directly.
            var beforePriority = GetPlacementPriorityCount(currentAssignments, channelKey, bucketDates)
                + GetGroupGroupingPriorityCount(currentAssignments, groupKey, bucketDates) * 0.35m
                + GetTimeVariancePriorityCount(currentAssignments, bucketDates) * 0.15m;

            // Example: counts 2, 3 and 7 average 4. Only 7 is above 4.8, so it is the only
            // overfilled week. At most three weeks are kept, largest excess first, with the
            // earliest Monday breaking ties.
            var overfilledMondays = usageByMonday
                .Where(item => item.Count > average + 0.8m)
                .OrderByDescending(item => item.Count - average)
                .ThenByDescending(item => item.Count)
                .ThenBy(item => item.Monday)
                .Take(3)
                .ToList();
            // With the counts 2, 3 and 7, both 2 and 3 fall below 3.2. The minimum week always
            // qualifies, even when it is within 0.8 of the average.
            var underfilledMondays = usageByMonday
                .Where(item => item.Count < average - 0.8m || item.Count == minCount)
                .OrderByDescending(item => average - item.Count)
                .ThenBy(item => item.Count)
                .ThenBy(item => item.Monday)
                .Take(3)
                .ToList();

            RefreshPreview();
            var relaxLowConfidenceWeeklyCap = HasMetricShortfall(currentStatsByMetric) || HasMetricExcess(currentStatsByMetric);
            // The term ids already in use keep a replacement from taking a term that another
            // assignment holds.
            var usedTermIds = currentAssignments.Select(item => item.ScopedTerm.TermId).ToHashSet();

            foreach (var overfilled in overfilledMondays)
            {
                foreach (var underfilled in underfilledMondays)
                {
                    // Moving one spot between weeks whose counts differ by 1 or less would only
                    // swap which week is heavier.
                    if (overfilled.Monday == underfilled.Monday || overfilled.Count - underfilled.Count <= 1)
                    {
                        continue;
                    }

                    // Only the six spots in the heavy week with the highest squared loss are tried
                    // as removals.
                    var removableAssignments = currentAssignments
                        .Where(item => item.Channel == channelKey && item.ScheduleDate.ToMonday() == overfilled.Monday)
                        .OrderByDescending(item => CalculateAssignmentSquaredLoss(item, currentAssignments, currentStatsByMetric))
                        .Take(6)
                        .ToList();

                    foreach (var removable in removableAssignments)
                    {
                        foreach (var candidate in GetSpreadReplacementCandidates(channelKey, underfilled.Monday, removable, usedTermIds, relaxLowConfidenceWeeklyCap))
                        {
                            // The trial is a new list, so currentAssignments stays unchanged
                            // unless the trial is accepted.
                            var trialAssignments = currentAssignments.Where(item => item.SchedulableId != removable.SchedulableId).ToList();
                            trialAssignments.Add(ToAssignment(candidate));

                            var afterPriority = GetPlacementPriorityCount(trialAssignments, channelKey, bucketDates)
                                + GetGroupGroupingPriorityCount(trialAssignments, groupKey, bucketDates) * 0.35m
                                + GetTimeVariancePriorityCount(trialAssignments, bucketDates) * 0.15m;

                            // The weight of 800 makes a change in priority count far more than a
                            // change in base score.
                            if (TryAcceptSpreadRefinement(trialAssignments, beforePriority, afterPriority, 800m))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        internal List<AutoFillV2Candidate> GetSpreadReplacementCandidates(
            string channelKey,
            DateOnly targetDate,
            AutoFillV2Assignment removable,
            HashSet<int> usedTermIds,
            bool relaxLowConfidenceWeeklyCap)
        {
            execution?.Checkpoint();
            // Candidates must be on the same channel and in the target week, which assumes
            // targetDate is a Monday. The removed spot's own schedulable is allowed even though
            // its term is in use. The list is sorted by day penalty, then by the same schedulable,
            // then by spread score at or below -400, then by highest tie-breaker, and capped at
            // eight.
            return allCandidates
                .Where(candidate => candidate.Channel == channelKey
                    && candidate.ScheduleDate.ToMonday() == targetDate
                    && (candidate.SchedulableId == removable.SchedulableId || !usedTermIds.Contains(candidate.ScopedTerm.TermId)))
                .OrderBy(candidate => GetPlacementDayPenalty(candidate.ScheduleDate))
                .ThenBy(candidate => candidate.SchedulableId == removable.SchedulableId ? 0 : 1)
                .ThenBy(candidate => GetCandidateSpreadScore(candidate, currentAssignments) <= -400m ? 0 : 1)
                .ThenByDescending(candidate => CalculateTieBreakerScore(candidate, currentAssignments))
                .Take(8)
                .ToList();
        }

        internal bool TryAcceptSpreadRefinement(
            List<AutoFillV2Assignment> trialAssignments,
            decimal beforePriority,
            decimal afterPriority,
            decimal priorityWeight)
        {
            execution?.Checkpoint();
            // Priority must drop by more than 0.0001, so ties are rejected.
            if (afterPriority + 0.0001m >= beforePriority)
            {
                return false;
            }

            var removed = currentAssignments.Except(trialAssignments).ToList();
            var added = trialAssignments.Except(currentAssignments).ToList();
            // A swap is rejected if any added spot costs more than 1.2 times the dearest removed
            // spot per second. For example, a removed maximum of 10 allows at most 12.
            if (!ignorePricePerSecond && removed.Count > 0
                && added.Any(item => item.ScopedTerm.PricePerSecond > removed.Max(r => r.ScopedTerm.PricePerSecond) * 1.2m))
            {
                return false;
            }

            var trialStats = BuildStatsByMetric(trialAssignments);
            var metricValue = trialStats[Owner._metricType].TotalValue;
            // For a maximum goal, exceeding the desired value is rejected, and so is a trial that
            // would drop an already met target below it.
            if ((Owner._goalDirection == AutoFillV2ConstraintDirection.Maximum && metricValue > Owner._desiredValue)
                || currentStatsByMetric[Owner._metricType].TotalValue >= Owner._desiredValue && metricValue < Owner._desiredValue)
            {
                return false;
            }

            var afterScore = CalculateAssignmentScore(trialAssignments, trialStats);
            var beforeScore = currentScore + beforePriority * priorityWeight;
            // Lower scores are better, so the trial must beat the weighted baseline strictly.
            if (afterScore + afterPriority * priorityWeight + 0.0001m >= beforeScore)
            {
                return false;
            }

            // All three shared fields are replaced together so the score and stats keep matching
            // the assignments.
            currentAssignments = trialAssignments;
            currentStatsByMetric = trialStats;
            currentScore = afterScore;
            SetStatus("Improving spot positions.");
            RefreshPreview();
            return true;
        }
    }
}
