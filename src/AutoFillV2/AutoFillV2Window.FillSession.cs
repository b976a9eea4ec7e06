/*
 * Runs one greedy fill pass in which candidates, each a term paired with a spot code and its
 * metric values, are checked, ranked and applied against percentage targets and a goal value.
 * CanAssign is the gate: it expands a candidate into its bundle of linked assignments and rejects
 * it for reused terms, a cached hard-zero flag, the weekly low-confidence cap, maximum percentage
 * caps or an overshoot of a Maximum goal. The deficit and ordering methods read the running stats
 * and counters to rank groups, channels, intervals, dates and day parts. ApplyCandidate is the one
 * shown place that writes those stats, counters and the dispersity factors, so callers are
 * expected to check a candidate before applying it. RelaxCapsIfBlocked lifts the low-confidence
 * cap or the maximum caps when only they stand between an under-minimum candidate and assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window : Window
    {
        private sealed partial class FillSession
        {
            /// <summary>
            /// Measures the state before the candidate is added. It returns true if the candidate's
            /// channel share within its group is under a Minimum channel row, or its group total is
            /// under a Minimum group row. Example: group 200, channel 50 gives a 25% share, which
            /// is under a 30 row. Example: target 1000 with a 20 row gives 200, and a group value
            /// of 150 is under it.
            /// </summary>
            internal bool IsBelowMinimumPercentage(AutoFillV2Candidate candidate)
            {
                if (Owner._useChannelPercentages
                    && channelRowsByKey.TryGetValue(candidate.ScopedTerm.ChannelKey, out AutoFillV2PercentRow channelRow)
                    && channelRow.Direction == AutoFillV2ConstraintDirection.Minimum)
                {
                    decimal groupValue = statsByMetric[channelMetric].GroupValues.GetValueOrDefault(candidate.ScopedTerm.GroupKey);
                    decimal channelShare = groupValue <= 0m
                        ? 0m
                        : statsByMetric[channelMetric].ChannelValues.GetValueOrDefault(candidate.ScopedTerm.ChannelKey) / groupValue * 100m;
                    // The 0.0001 tolerance keeps a share that falls short only by rounding from
                    // counting as below the minimum.
                    if (channelShare + 0.0001m < channelRow.Percentage)
                    {
                        return true;
                    }
                }

                if (Owner._useGroupPercentages
                    && groupRowsByKey.TryGetValue(candidate.ScopedTerm.GroupKey, out AutoFillV2PercentRow groupRow)
                    && groupRow.Direction == AutoFillV2ConstraintDirection.Minimum)
                {
                    decimal groupTarget = Owner.GetEffectiveTargetValueForMetric(groupMetric) * groupRow.Percentage / 100m;
                    if (statsByMetric[groupMetric].GroupValues.GetValueOrDefault(candidate.ScopedTerm.GroupKey) + 0.0001m < groupTarget)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Projects the state after the candidate is added, using only the candidate's own
            /// metric value and not its bundle sum. Example group check: target 1000 with a 30 row
            /// gives 300, and 280 + 25 = 305 exceeds it. Example channel check: group 200, channel
            /// 60, candidate 40 gives 100 / 240 = 41.67%, which is over a 40 row.
            /// </summary>
            internal bool ExceedsMaximumPercentage(AutoFillV2Candidate candidate)
            {
                if (Owner._useGroupPercentages
                    && groupRowsByKey.TryGetValue(candidate.ScopedTerm.GroupKey, out AutoFillV2PercentRow groupRow)
                    && groupRow.Direction == AutoFillV2ConstraintDirection.Maximum)
                {
                    decimal currentGroupValue = statsByMetric[groupMetric].GroupValues.GetValueOrDefault(candidate.ScopedTerm.GroupKey);
                    decimal candidateValue = candidate.Metrics.GetValue(groupMetric);
                    decimal groupTarget = Owner.GetEffectiveTargetValueForMetric(groupMetric) * groupRow.Percentage / 100m;
                    if (currentGroupValue + candidateValue > groupTarget + 0.0001m)
                    {
                        return true;
                    }
                }

                if (Owner._useChannelPercentages
                    && channelRowsByKey.TryGetValue(candidate.ScopedTerm.ChannelKey, out AutoFillV2PercentRow channelRow)
                    && channelRow.Direction == AutoFillV2ConstraintDirection.Maximum)
                {
                    // The candidate belongs to both its group and its channel, so its value is
                    // added to both the numerator and the denominator of the new share.
                    decimal currentGroupValue = statsByMetric[channelMetric].GroupValues.GetValueOrDefault(candidate.ScopedTerm.GroupKey);
                    decimal currentChannelValue = statsByMetric[channelMetric].ChannelValues.GetValueOrDefault(candidate.ScopedTerm.ChannelKey);
                    decimal candidateValue = candidate.Metrics.GetValue(channelMetric);
                    decimal newGroupValue = currentGroupValue + candidateValue;
                    decimal newChannelShare = newGroupValue <= 0m
                        ? 0m
                        : (currentChannelValue + candidateValue) / newGroupValue * 100m;
                    if (newChannelShare > channelRow.Percentage + 0.0001m)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// The checks run in order, and the first one that fails returns false. The two flags
            /// default to enforcing both caps. RelaxCapsIfBlocked and the wrappers below pass false
            /// to ask whether dropping a cap would let the candidate through.
            /// </summary>
            internal bool CanAssign(AutoFillV2Candidate candidate, bool enforceLowConfidenceWeeklyCap = true, bool enforceMaximumPercentageCaps = true)
            {
                List<AutoFillV2Assignment> assignments = GetAssignmentBundle(candidate);
                if (assignments.Count == 0)
                {
                    return false;
                }

                // A bundle is rejected as a whole if any of its terms has already been applied, so
                // no term is assigned twice in a run.
                if (assignments.Any(assignment => usedTermIds.Contains(assignment.ScopedTerm.Term.Xmptermid)))
                {
                    return false;
                }

                // The indexer throws if the candidate has no entry, so hardZeroCache must hold
                // every candidate before it is checked here.
                if (hardZeroCache[candidate])
                {
                    return false;
                }

                // With the cap on, each program week allows one low-confidence assignment. A
                // bundle is blocked if any of its low-confidence terms falls in a week that
                // already has one.
                if (enforceLowConfidenceWeeklyCap
                    && assignments.Any(assignment => AutoFillV2Window.HasLowAmrConfidence(assignment.ScopedTerm)
                        && lowConfidenceAssignmentsPerWeek.GetValueOrDefault(AutoFillV2Window.GetProgramWeekKey(assignment.ScopedTerm)) >= 1))
                {
                    return false;
                }

                if (enforceMaximumPercentageCaps && ExceedsMaximumPercentage(candidate))
                {
                    return false;
                }

                // This check matters only when the goal is a Maximum. Example: desired 1000,
                // current total 950 and a bundle worth 60 give 1010, so the candidate is rejected.
                // For any other goal direction the check passes.
                return Owner._goalDirection != AutoFillV2ConstraintDirection.Maximum
                    || GetProposedMetricValue() + GetBundleMetricValue(candidate, Owner._metricType) <= Owner._desiredValue;
            }

            internal void RelaxCapsIfBlocked()
            {
                // Returns early when HasUnmetMinimum() reports nothing is blocked, which avoids the repeated
                // scans over all candidates below.
                if (!HasUnmetMinimum())
                {
                    return;
                }

                // The low-confidence cap is lifted only when no under-minimum candidate passes
                // with it on, yet at least one passes with it off. The maximum-cap setting stays
                // as it currently is during this test.
                if (!lowConfidenceWeeklyCapRelaxed
                    && !allCandidates.Any(candidate => IsBelowMinimumPercentage(candidate) && CanAssign(candidate, true, !maximumPercentageCapsRelaxed))
                    && allCandidates.Any(candidate => IsBelowMinimumPercentage(candidate) && CanAssign(candidate, false, !maximumPercentageCapsRelaxed)))
                {
                    lowConfidenceWeeklyCapRelaxed = true;
                }

                // This test uses the low-confidence flag as just updated above. A candidate that
                // needs both caps lifted at once passes neither test, so neither flag is set for
                // it.
                if (!maximumPercentageCapsRelaxed
                    && !allCandidates.Any(candidate => IsBelowMinimumPercentage(candidate) && CanAssign(candidate, !lowConfidenceWeeklyCapRelaxed, true))
                    && allCandidates.Any(candidate => IsBelowMinimumPercentage(candidate) && CanAssign(candidate, !lowConfidenceWeeklyCapRelaxed, false)))
                {
                    maximumPercentageCapsRelaxed = true;
                }
            }

            /// <summary>
            /// The dispersity starts at 1 for each media plan and is multiplied by
            /// GetDispersionFactor each time an assignment from that plan is applied. Example:
            /// price 10 after two picks with a factor of 1.5 gives 10 × 2.25 = 22.5. When price is
            /// ignored, the cost is the dispersity alone.
            /// </summary>
            internal decimal GetCandidateCost(AutoFillV2Candidate candidate)
            {
                decimal dispersity = programDispersity.GetValueOrDefault(candidate.ScopedTerm.Tuple.MediaPlan.xmpid, 1m);
                if (ignorePricePerSecond)
                {
                    return dispersity;
                }

                return candidate.ScopedTerm.PricePerSecond * dispersity;
            }

            /// <summary>
            /// Builds the interval sequence from the base-order intervals that have candidates,
            /// followed by the candidates' own interval keys. Each interval's index is its position
            /// after DistinctPreserveOrder. Intervals are then sorted by the Occupancy of count
            /// against capacity, then by count, then by index. Missing counts and capacities read
            /// as 0. Example: two intervals with equal ratio and counts 3 and 1 put the one with
            /// count 1 first.
            /// </summary>
            internal List<string> GetOrderedIntervals(IEnumerable<AutoFillV2Candidate> availableCandidates)
            {
                return AutoFillV2Window.DistinctPreserveOrder(
                        intervalBaseOrder
                            .Where(interval => availableCandidates.Any(candidate => AutoFillV2Window.GetIntervalKey(candidate.ScopedTerm.Date, Owner._intervalMode) == interval))
                            .Concat(availableCandidates.Select(candidate => AutoFillV2Window.GetIntervalKey(candidate.ScopedTerm.Date, Owner._intervalMode))))
                    .Select((interval, index) => new
                    {
                        Interval = interval,
                        Index = index,
                        Count = intervalAssignmentCounts.GetValueOrDefault(interval),
                        Capacity = intervalCapacityByKey.GetValueOrDefault(interval),
                        Ratio = AutoFillV2Window.Occupancy(intervalAssignmentCounts.GetValueOrDefault(interval), intervalCapacityByKey.GetValueOrDefault(interval))
                    })
                    .OrderBy(item => item.Ratio)
                    .ThenBy(item => item.Count)
                    .ThenBy(item => item.Index)
                    .Select(item => item.Interval)
                    .ToList();
            }

            /// <summary>
            /// Works like GetOrderedIntervals, but on dates within one interval. An interval key
            /// absent from datesByInterval yields only the candidates' dates, in the order they are
            /// first seen, before sorting.
            /// </summary>
            internal List<DateOnly> GetOrderedDates(string intervalKey, IEnumerable<AutoFillV2Candidate> availableCandidates)
            {
                return AutoFillV2Window.DistinctPreserveOrder(
                        datesByInterval.GetValueOrDefault(intervalKey, new List<DateOnly>())
                            .Where(date => availableCandidates.Any(candidate => candidate.ScopedTerm.Date == date))
                            .Concat(availableCandidates.Select(candidate => candidate.ScopedTerm.Date)))
                    .Select((date, index) => new
                    {
                        Date = date,
                        Index = index,
                        Count = dateAssignmentCounts.GetValueOrDefault(date),
                        Capacity = dateCapacityByDate.GetValueOrDefault(date),
                        Ratio = AutoFillV2Window.Occupancy(dateAssignmentCounts.GetValueOrDefault(date), dateCapacityByDate.GetValueOrDefault(date))
                    })
                    .OrderBy(item => item.Ratio)
                    .ThenBy(item => item.Count)
                    .ThenBy(item => item.Index)
                    .Select(item => item.Date)
                    .ToList();
            }

            /// <summary>
            /// decimal.MinValue stands for "no constraint" and ranks below any real deficit.
            /// Positive means short of the target; negative means over it. Example: target 1000
            /// with a 20 row gives 200, and a value of 150 gives 50. The row's Direction is not
            /// checked here; HasUnmetMinimum filters by direction itself.
            /// </summary>
            internal decimal GetGroupDeficit(string groupKey)
            {
                if (!Owner._useGroupPercentages || !groupRowsByKey.TryGetValue(groupKey, out AutoFillV2PercentRow groupRow))
                {
                    return decimal.MinValue;
                }

                decimal groupTarget = Owner.GetEffectiveTargetValueForMetric(groupMetric) * groupRow.Percentage / 100m;
                decimal groupValue = statsByMetric[groupMetric].GroupValues.GetValueOrDefault(groupKey);
                return groupTarget - groupValue;
            }

            /// <summary>
            /// Returns percentage points: the day row's percentage minus the day's current share
            /// from GetDayPercentages. All day percentages are recomputed on each call.
            /// </summary>
            internal decimal GetDayDeficit(DateOnly date)
            {
                if (!Owner._useDayPercentages)
                {
                    return decimal.MinValue;
                }

                string dayKey = AutoFillV2Window.GetDayKey(date);
                if (!dayRowsByKey.TryGetValue(dayKey, out AutoFillV2PercentRow dayRow))
                {
                    return decimal.MinValue;
                }

                Dictionary<string, decimal> dayPercentages = Owner.GetDayPercentages(statsByMetric[dayMetric].DayValues);
                return dayRow.Percentage - dayPercentages.GetValueOrDefault(dayKey);
            }

            /// <summary>
            /// Each interval is scored by the largest day deficit among the distinct dates of its
            /// candidates. Example: dates with deficits 3 and -1 score the interval 3. Intervals
            /// with no day rows score decimal.MinValue. An empty candidate set yields an empty
            /// list.
            /// </summary>
            internal List<string> GetIntervalsByDayDeficit(IEnumerable<AutoFillV2Candidate> availableCandidates)
            {
                Dictionary<string, decimal> deficits = availableCandidates
                    .GroupBy(candidate => AutoFillV2Window.GetIntervalKey(candidate.ScopedTerm.Date, Owner._intervalMode))
                    .ToDictionary(
                        group => group.Key,
                        group => group.Select(candidate => candidate.ScopedTerm.Date).Distinct().Max(date => GetDayDeficit(date)));

                return AutoFillV2Window.OrderPrimaryOptions(deficits.Keys, intervalBaseOrder, intervalKey => deficits[intervalKey]);
            }

            /// <summary>
            /// This deficit is gated by the interval-spot flag and uses the matrix row's
            /// TargetPercentage. The interval's current share comes from PercentOf over all
            /// interval values.
            /// </summary>
            internal decimal GetIntervalDeficit(string intervalKey)
            {
                if (!Owner._useIntervalSpotPercentages || !intervalRowsByKey.TryGetValue(intervalKey, out AutoFillV2MatrixRow intervalRow))
                {
                    return decimal.MinValue;
                }

                return intervalRow.TargetPercentage - AutoFillV2Window.PercentOf(statsByMetric[intervalMetric].IntervalValues, intervalKey);
            }

            /// <summary>
            /// Uses the same channel-within-group share as IsBelowMinimumPercentage, but the group
            /// key is passed in. A group value of zero gives a share of 0, so the deficit is the
            /// full row percentage. Example: a 30 row with a 25% share gives 5.
            /// </summary>
            internal decimal GetChannelDeficit(string groupKey, string channelKey)
            {
                if (!Owner._useChannelPercentages || !channelRowsByKey.TryGetValue(channelKey, out AutoFillV2PercentRow channelRow))
                {
                    return decimal.MinValue;
                }

                decimal groupValue = statsByMetric[channelMetric].GroupValues.GetValueOrDefault(groupKey);
                decimal channelShare = groupValue <= 0m
                    ? 0m
                    : statsByMetric[channelMetric].ChannelValues.GetValueOrDefault(channelKey) / groupValue * 100m;
                return channelRow.Percentage - channelShare;
            }

            internal decimal GetDayPartDeficit(string dayPartKey)
            {
                if (!Owner._useDayPartPercentages || !dayPartRowsByKey.TryGetValue(dayPartKey, out AutoFillV2PercentRow dayPartRow))
                {
                    return decimal.MinValue;
                }

                return dayPartRow.Percentage - AutoFillV2Window.PercentOf(statsByMetric[dayPartMetric].DayPartValues, dayPartKey);
            }

            /// <summary>
            /// Looks up the channel's row, then the cell for the day part. The share is the day
            /// part's value within the channel, read through MakeMatrixKey(channel, dayPart), so
            /// the stats must store their values under that same key. A missing row or cell returns
            /// decimal.MinValue.
            /// </summary>
            internal decimal GetChannelDayPartDeficit(string channelKey, string dayPartKey)
            {
                if (!Owner._useChannelDayPartPercentages || !channelDayPartRowsByChannel.TryGetValue(channelKey, out AutoFillV2MatrixRow channelRow))
                {
                    return decimal.MinValue;
                }

                AutoFillV2MatrixCell cell = channelRow.Cells.FirstOrDefault(item => item.ColumnKey == dayPartKey);
                if (cell == null)
                {
                    return decimal.MinValue;
                }

                decimal channelValue = statsByMetric[channelDayPartMetric].ChannelValues.GetValueOrDefault(channelKey);
                decimal dayPartShare = channelValue <= 0m
                    ? 0m
                    : statsByMetric[channelDayPartMetric].ChannelDayPartValues.GetValueOrDefault(AutoFillV2Window.MakeMatrixKey(channelKey, dayPartKey)) / channelValue * 100m;
                return cell.Percentage - dayPartShare;
            }

            /// <summary>
            /// The spot code is turned into a string to match the cell's ColumnKey. Example:
            /// interval value 400 with 100 for the spot gives a 25% share, and a 40 cell gives a
            /// deficit of 15.
            /// </summary>
            internal decimal GetIntervalSpotDeficit(string intervalKey, char spotcode)
            {
                if (!Owner._useIntervalSpotPercentages || !intervalRowsByKey.TryGetValue(intervalKey, out AutoFillV2MatrixRow intervalRow))
                {
                    return decimal.MinValue;
                }

                AutoFillV2MatrixCell cell = intervalRow.Cells.FirstOrDefault(item => item.ColumnKey == spotcode.ToString());
                if (cell == null)
                {
                    return decimal.MinValue;
                }

                decimal intervalValue = statsByMetric[intervalMetric].IntervalValues.GetValueOrDefault(intervalKey);
                decimal spotShare = intervalValue <= 0m
                    ? 0m
                    : statsByMetric[intervalMetric].IntervalSpotValues.GetValueOrDefault(AutoFillV2Window.MakeIntervalSpotKey(intervalKey, spotcode)) / intervalValue * 100m;
                return cell.Percentage - spotShare;
            }

            /// <summary>
            /// Nothing here re-checks CanAssign or undoes a change, so a candidate must be approved
            /// before it is applied. Each assignment in the bundle, linked-channel terms included,
            /// updates the stats and every counter.
            /// </summary>
            internal void ApplyCandidate(AutoFillV2Candidate candidate)
            {
                foreach (AutoFillV2Assignment assignment in GetAssignmentBundle(candidate))
                {
                    proposedAssignments.Add(assignment);
                    usedTermIds.Add(assignment.ScopedTerm.Term.Xmptermid);

                    // Every tracked metric gets the assignment with weight 1, so all constraint
                    // kinds see the same picks. The key list is snapshotted before the loop.
                    foreach (AutoFillV2MetricType metric in statsByMetric.Keys.ToList())
                    {
                        Owner.AddAssignmentToStatsIterative(statsByMetric[metric], assignment, metric, 1m);
                    }

                    AutoFillV2ScopedTerm scopedTerm = assignment.ScopedTerm;

                    groupSelectionCounts[scopedTerm.GroupKey] = groupSelectionCounts.GetValueOrDefault(scopedTerm.GroupKey) + 1;
                    channelSelectionCounts[scopedTerm.ChannelKey] = channelSelectionCounts.GetValueOrDefault(scopedTerm.ChannelKey) + 1;

                    string intervalKey = AutoFillV2Window.GetIntervalKey(scopedTerm.Date, Owner._intervalMode);
                    string dateKey = AutoFillV2Window.DayKey(scopedTerm.Date);

                    // Each composite counter is read through GetUsageCount and written under
                    // MakeMatrixKey. Both must resolve to the same key, or a count would restart
                    // from zero on every pick.
                    groupSelectionCountsByInterval[AutoFillV2Window.MakeMatrixKey(intervalKey, scopedTerm.GroupKey)] = AutoFillV2Window.GetUsageCount(groupSelectionCountsByInterval, intervalKey, scopedTerm.GroupKey) + 1;
                    channelSelectionCountsByInterval[AutoFillV2Window.MakeMatrixKey(intervalKey, scopedTerm.ChannelKey)] = AutoFillV2Window.GetUsageCount(channelSelectionCountsByInterval, intervalKey, scopedTerm.ChannelKey) + 1;
                    groupSelectionCountsByDate[AutoFillV2Window.MakeMatrixKey(dateKey, scopedTerm.GroupKey)] = AutoFillV2Window.GetUsageCount(groupSelectionCountsByDate, dateKey, scopedTerm.GroupKey) + 1;
                    channelSelectionCountsByDate[AutoFillV2Window.MakeMatrixKey(dateKey, scopedTerm.ChannelKey)] = AutoFillV2Window.GetUsageCount(channelSelectionCountsByDate, dateKey, scopedTerm.ChannelKey) + 1;
                    dayPartSelectionCounts[scopedTerm.DayPartKey] = dayPartSelectionCounts.GetValueOrDefault(scopedTerm.DayPartKey) + 1;

                    string channelIntervalKey = AutoFillV2Window.MakeMatrixKey(intervalKey, scopedTerm.ChannelKey);
                    string channelDateKey = AutoFillV2Window.MakeMatrixKey(dateKey, scopedTerm.ChannelKey);

                    dayPartSelectionCountsByChannelInterval[AutoFillV2Window.MakeMatrixKey(channelIntervalKey, scopedTerm.DayPartKey)] = AutoFillV2Window.GetUsageCount(dayPartSelectionCountsByChannelInterval, channelIntervalKey, scopedTerm.DayPartKey) + 1;
                    dayPartSelectionCountsByChannelDate[AutoFillV2Window.MakeMatrixKey(channelDateKey, scopedTerm.DayPartKey)] = AutoFillV2Window.GetUsageCount(dayPartSelectionCountsByChannelDate, channelDateKey, scopedTerm.DayPartKey) + 1;
                    dayPartSelectionCountsByInterval[AutoFillV2Window.MakeMatrixKey(intervalKey, scopedTerm.DayPartKey)] = AutoFillV2Window.GetUsageCount(dayPartSelectionCountsByInterval, intervalKey, scopedTerm.DayPartKey) + 1;
                    dayPartSelectionCountsByDate[AutoFillV2Window.MakeMatrixKey(dateKey, scopedTerm.DayPartKey)] = AutoFillV2Window.GetUsageCount(dayPartSelectionCountsByDate, dateKey, scopedTerm.DayPartKey) + 1;

                    string spotKey = assignment.Spotcode.ToString();
                    spotSelectionCounts[spotKey] = spotSelectionCounts.GetValueOrDefault(spotKey) + 1;
                    spotSelectionCountsByChannelInterval[AutoFillV2Window.MakeMatrixKey(channelIntervalKey, spotKey)] = AutoFillV2Window.GetUsageCount(spotSelectionCountsByChannelInterval, channelIntervalKey, spotKey) + 1;
                    spotSelectionCountsByChannelDate[AutoFillV2Window.MakeMatrixKey(channelDateKey, spotKey)] = AutoFillV2Window.GetUsageCount(spotSelectionCountsByChannelDate, channelDateKey, spotKey) + 1;

                    string channelIntervalDayPartKey = AutoFillV2Window.MakeMatrixKey(channelIntervalKey, scopedTerm.DayPartKey);
                    string channelDateDayPartKey = AutoFillV2Window.MakeMatrixKey(channelDateKey, scopedTerm.DayPartKey);

                    spotSelectionCountsByChannelIntervalDayPart[AutoFillV2Window.MakeMatrixKey(channelIntervalDayPartKey, spotKey)] = AutoFillV2Window.GetUsageCount(spotSelectionCountsByChannelIntervalDayPart, channelIntervalDayPartKey, spotKey) + 1;
                    spotSelectionCountsByChannelDateDayPart[AutoFillV2Window.MakeMatrixKey(channelDateDayPartKey, spotKey)] = AutoFillV2Window.GetUsageCount(spotSelectionCountsByChannelDateDayPart, channelDateDayPartKey, spotKey) + 1;
                    spotSelectionCountsByInterval[AutoFillV2Window.MakeMatrixKey(intervalKey, spotKey)] = AutoFillV2Window.GetUsageCount(spotSelectionCountsByInterval, intervalKey, spotKey) + 1;
                    spotSelectionCountsByDate[AutoFillV2Window.MakeMatrixKey(dateKey, spotKey)] = AutoFillV2Window.GetUsageCount(spotSelectionCountsByDate, dateKey, spotKey) + 1;

                    int mediaPlanId = scopedTerm.Tuple.MediaPlan.xmpid;
                    // Uses each assignment's own media plan, so linked terms also raise the cost
                    // of their own programs in GetCandidateCost.
                    programDispersity[mediaPlanId] = programDispersity.GetValueOrDefault(mediaPlanId, 1m) * Owner.GetDispersionFactor();

                    // These counts drive the occupancy order in GetOrderedIntervals and
                    // GetOrderedDates.
                    intervalAssignmentCounts[intervalKey] = intervalAssignmentCounts.GetValueOrDefault(intervalKey) + 1;
                    dateAssignmentCounts[scopedTerm.Date] = dateAssignmentCounts.GetValueOrDefault(scopedTerm.Date) + 1;

                    // This count is what the weekly low-confidence check in CanAssign reads.
                    if (AutoFillV2Window.HasLowAmrConfidence(scopedTerm))
                    {
                        string programWeekKey = AutoFillV2Window.GetProgramWeekKey(scopedTerm);
                        lowConfidenceAssignmentsPerWeek[programWeekKey] = lowConfidenceAssignmentsPerWeek.GetValueOrDefault(programWeekKey) + 1;
                    }
                }
            }

            /// <summary>
            /// Enforces each cap unless RelaxCapsIfBlocked has already lifted it.
            /// </summary>
            internal bool CanAssignWithCurrentCaps(AutoFillV2Candidate candidate)
            {
                return CanAssign(candidate, !lowConfidenceWeeklyCapRelaxed, !maximumPercentageCapsRelaxed);
            }

            /// <summary>
            /// Ignores the low-confidence cap regardless of its flag, but keeps the maximum caps
            /// unless they are relaxed.
            /// </summary>
            internal bool CanAssignWithoutLowConfidenceCap(AutoFillV2Candidate candidate)
            {
                return CanAssign(candidate, false, !maximumPercentageCapsRelaxed);
            }

            /// <summary>
            /// Ignores the maximum percentage caps regardless of their flag, but keeps the
            /// low-confidence cap unless it is relaxed.
            /// </summary>
            internal bool CanAssignWithoutMaximumCaps(AutoFillV2Candidate candidate)
            {
                return CanAssign(candidate, !lowConfidenceWeeklyCapRelaxed, false);
            }

            /// <summary>
            /// Uses the window's current interval mode, the same one used for every interval key in
            /// this session.
            /// </summary>
            internal string GetCandidateIntervalKey(AutoFillV2Candidate candidate)
            {
                return AutoFillV2Window.GetIntervalKey(candidate.ScopedTerm.Date, Owner._intervalMode);
            }

            internal decimal GetCostOrderKey(AutoFillV2Candidate candidate)
            {
                return GetCandidateCost(candidate);
            }

            /// <summary>
            /// Returns 0 when price is ignored, so every candidate ties on this key. This differs
            /// from GetCandidateCost, which then falls back to dispersity.
            /// </summary>
            internal decimal GetPriceOrderKey(AutoFillV2Candidate candidate)
            {
                return ignorePricePerSecond ? 0m : candidate.ScopedTerm.PricePerSecond;
            }

            /// <summary>
            /// Returns the same value as GetCostOrderKey.
            /// </summary>
            internal decimal GetSecondaryCostOrderKey(AutoFillV2Candidate candidate)
            {
                return GetCandidateCost(candidate);
            }

            /// <summary>
            /// Returns the same value as GetPriceOrderKey.
            /// </summary>
            internal decimal GetSecondaryPriceOrderKey(AutoFillV2Candidate candidate)
            {
                return ignorePricePerSecond ? 0m : candidate.ScopedTerm.PricePerSecond;
            }

            /// <summary>
            /// Averages price times dispersity over the bundle; when price is ignored, the price is
            /// taken as 1. Example: 10 × 1 and 20 × 1.5 give (10 + 30) / 2 = 20. Average throws on
            /// an empty sequence, so this needs a non-empty bundle, which CanAssign requires.
            /// </summary>
            internal decimal GetAverageAssignmentCost(AutoFillV2Candidate candidate)
            {
                return GetAssignmentBundle(candidate).Average(assignment =>
                    (ignorePricePerSecond ? 1m : assignment.ScopedTerm.PricePerSecond)
                    * programDispersity.GetValueOrDefault(assignment.ScopedTerm.Tuple.MediaPlan.xmpid, 1m));
            }

            /// <summary>
            /// Sums the whole bundle, linked terms included, in the goal metric. This can differ
            /// from the candidate's own Metrics value.
            /// </summary>
            internal decimal GetCandidateMetricValue(AutoFillV2Candidate candidate)
            {
                return GetBundleMetricValue(candidate, Owner._metricType);
            }
        }

        private sealed partial class TermCapture
        {
            /// <summary>
            /// The scoped term that every candidate made by this capture shares.
            /// </summary>
            public AutoFillV2ScopedTerm term;

            /// <summary>
            /// Makes one candidate per spot code, with that code's metric bag.
            /// </summary>
            internal AutoFillV2Candidate CreateCandidate(KeyValuePair<char, AutoFillV2MetricBag> kvp)
            {
                return new AutoFillV2Candidate { ScopedTerm = term, Spotcode = kvp.Key, Metrics = kvp.Value };
            }
        }

        /// <summary>
        /// The state of one BuildProposalIterative run. The dictionaries and lists are that
        /// method's own objects, so a pick applied here is seen by its walk at once.
        /// </summary>
        private sealed partial class FillSession
        {
            /// <summary>
            /// The window supplies the settings flags, row lists and helpers used throughout the
            /// session.
            /// </summary>
            internal AutoFillV2Window Owner;
            /// <summary>
            /// Passed to BuildLinkedAssignmentBundle when a bundle is first built.
            /// </summary>
            internal bool overwriteExisting;
            /// <summary>
            /// Scanned in full by RelaxCapsIfBlocked.
            /// </summary>
            internal List<AutoFillV2Candidate> allCandidates;
            /// <summary>
            /// Running totals per metric. Every metric named below must be a key, because lookups
            /// use the indexer, which throws on a missing key.
            /// </summary>
            internal Dictionary<AutoFillV2MetricType, AutoFillV2Stats> statsByMetric;
            /// <summary>
            /// The metric each constraint kind measures its share or target in.
            /// </summary>
            internal AutoFillV2MetricType groupMetric, channelMetric, dayPartMetric, channelDayPartMetric, intervalMetric, dayMetric;
            internal Dictionary<string, AutoFillV2PercentRow> groupRowsByKey, channelRowsByKey, dayRowsByKey, dayPartRowsByKey;
            internal Dictionary<string, AutoFillV2MatrixRow> channelDayPartRowsByChannel, intervalRowsByKey;
            internal List<AutoFillV2Assignment> proposedAssignments;
            /// <summary>
            /// Term ids from Xmptermid that ApplyCandidate has placed; CanAssign rejects bundles
            /// that touch them.
            /// </summary>
            internal HashSet<int> usedTermIds;
            /// <summary>
            /// Read by CanAssign through the indexer with no fallback.
            /// </summary>
            internal Dictionary<AutoFillV2Candidate, bool> hardZeroCache;
            internal Dictionary<AutoFillV2Candidate, List<AutoFillV2Assignment>> candidateBundleCache;
            internal Dictionary<string, int> lowConfidenceAssignmentsPerWeek;
            /// <summary>
            /// In the shown code the two relaxation flags only ever change from false to true.
            /// </summary>
            internal bool lowConfidenceWeeklyCapRelaxed, maximumPercentageCapsRelaxed, ignorePricePerSecond;
            /// <summary>
            /// Per media plan, keyed by xmpid; an absent plan counts as 1.
            /// </summary>
            internal Dictionary<int, decimal> programDispersity;
            /// <summary>
            /// The default interval order, used for ties in the interval and deficit orderings.
            /// </summary>
            internal List<string> intervalBaseOrder;
            internal Dictionary<string, List<DateOnly>> datesByInterval;
            /// <summary>
            /// Capacities are only read here, while counts grow in ApplyCandidate.
            /// </summary>
            internal Dictionary<string, int> intervalAssignmentCounts, intervalCapacityByKey;
            internal Dictionary<DateOnly, int> dateAssignmentCounts, dateCapacityByDate;
            /// <summary>
            /// Pick counts keyed by single or composite keys built with MakeMatrixKey. All of them
            /// are incremented together in ApplyCandidate.
            /// </summary>
            internal Dictionary<string, int> groupSelectionCounts, channelSelectionCounts, groupSelectionCountsByInterval,
                channelSelectionCountsByInterval, groupSelectionCountsByDate, channelSelectionCountsByDate, dayPartSelectionCounts,
                dayPartSelectionCountsByChannelInterval, dayPartSelectionCountsByChannelDate, dayPartSelectionCountsByInterval,
                dayPartSelectionCountsByDate, spotSelectionCounts, spotSelectionCountsByChannelInterval, spotSelectionCountsByChannelDate,
                spotSelectionCountsByChannelIntervalDayPart, spotSelectionCountsByChannelDateDayPart, spotSelectionCountsByInterval,
                spotSelectionCountsByDate;

            /// <summary>
            /// The assignments a candidate places: its own term and the linked channels' terms.
            /// Built once per candidate, since the scoped terms do not change during a run.
            /// </summary>
            internal List<AutoFillV2Assignment> GetAssignmentBundle(AutoFillV2Candidate candidate)
            {
                // The cache uses the candidate as its key, so lookups depend on the candidate
                // type's equality.
                if (!candidateBundleCache.TryGetValue(candidate, out List<AutoFillV2Assignment> bundle))
                {
                    bundle = Owner.BuildLinkedAssignmentBundle(candidate.ScopedTerm, candidate.Spotcode, overwriteExisting);
                    candidateBundleCache[candidate] = bundle;
                }

                return bundle;
            }

            /// <summary>
            /// The bundle's combined value in the given metric.
            /// </summary>
            internal decimal GetBundleMetricValue(AutoFillV2Candidate candidate, AutoFillV2MetricType metric)
            {
                return GetAssignmentBundle(candidate).Sum(assignment => assignment.Metrics.GetValue(metric));
            }

            /// <summary>
            /// The current running total in the goal metric, taken from its stats.
            /// </summary>
            internal decimal GetProposedMetricValue()
            {
                return statsByMetric[Owner._metricType].TotalValue;
            }

            /// <summary>
            /// True while a group or channel row marked Minimum is still short of its target; only
            /// then can lifting a cap help.
            /// </summary>
            internal bool HasUnmetMinimum()
            {
                // A channel row with a null GroupKey is measured against the empty-string group.
                // The same 0.0001 tolerance as elsewhere keeps rounding leftovers from counting as
                // unmet.
                return Owner._groupRows.Any(row => row.Direction == AutoFillV2ConstraintDirection.Minimum && GetGroupDeficit(row.Key) > 0.0001m)
                    || Owner._channelRows.Any(row => row.Direction == AutoFillV2ConstraintDirection.Minimum && GetChannelDeficit(row.GroupKey ?? string.Empty, row.Key) > 0.0001m);
            }
        }
    }
}
