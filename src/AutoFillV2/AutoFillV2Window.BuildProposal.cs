/*
 * Builds an Autofill proposal greedily: each pass of a loop adds at most one candidate spot on a
 * free, editable term. The loop ends once the proposed metric reaches the desired value, nothing
 * passes the filters, or no pick is found. Base assignments seed every usage counter, stats map
 * and dispersion factor, and that state is handed by reference to a FillSession, whose methods
 * apply picks and report deficits for the local ordering functions. Each pass filters candidates,
 * relaxes the low-confidence weekly cap and the maximum-percentage caps when nothing passes, and
 * walks interval, date, group, channel, day part and spot in deficit or rotation order. The pick
 * may then be swapped for one with a lower dispersion cost. The result is refined and turned into
 * one operation per term; a stop keeps the state reached, while cancellation throws.
 */
using Database.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.AutoFillV2
{
    /// <summary>
    /// Lógica de interacción para AutoFillV2Window.xaml
    /// </summary>
    public partial class AutoFillV2Window : Window
    {
        private AutoFillV2Proposal BuildProposalIterative(
            AutoFillV2Stats currentStats,
            bool overwriteExisting,
            IProgress<(string title, string status)> progress = null,
            AutoFillV2Execution execution = null)
        {
            // Cancellation is checked here and again after the loop, both outside the try, so
            // neither check is caught in this method; only AutoFillV2StopRequestedException raised
            // inside the try is caught and still yields a proposal.
            execution?.ThrowIfCancelled();
            ValidateTables();
            progress?.Report(("Searching for the optimal solution", "Preparing available positions and candidate terms."));

            // The base list depends on overwriteExisting; every selection count, stats map,
            // dispersity factor and usage counter below starts from it, and it is removed again
            // when the operations are built.
            var baseAssignments = BuildBaseAssignments(overwriteExisting);
            // Each percentage table is read with its own metric; channelMetric ranks spot
            // candidates inside a cell, dayMetric picks the stats that drive the daily insertion
            // scheduler, and the rest go to the session.
            var groupMetric = GetTableMetric(2);
            var channelMetric = GetTableMetric(3);
            var dayPartMetric = GetTableMetric(4);
            var channelDayPartMetric = GetTableMetric(5);
            var intervalMetric = GetTableMetric(6);
            var dayMetric = GetTableMetric(7);
            // Terms without any candidate are dropped, so they count toward neither the capacity
            // maps nor the orders.
            // Only editable terms take a candidate, and without overwrite only those holding no
            // spot yet (the same rule as the available places in the scope line).
            List<AutoFillV2Candidate> BuildCandidatesForScopedTerm(AutoFillV2ScopedTerm term, bool overwrite)
            {
                if (!term.IsEditable || (!overwrite && !string.IsNullOrWhiteSpace(term.ExistingSpotcodes)))
                    return new List<AutoFillV2Candidate>();
                // TermCapture holds the term so CreateCandidate can be passed as a method group;
                // the term yields one candidate per entry of SpotMetrics, so a term without spot
                // metrics drops out like an excluded one.
                var capture = new TermCapture { term = term };
                return term.SpotMetrics.Select(capture.CreateCandidate).ToList();
            }

            // Terms stay paired with their candidates because the capacity maps count pairs, not
            // candidates: a free term offering three spotcodes adds one, not three, to its
            // interval and date capacity.
            var scopedGroups = _scopedTerms
                .Select(term => (Term: term, Candidates: BuildCandidatesForScopedTerm(term, overwriteExisting)))
                .Where(group => group.Candidates.Count > 0)
                .ToList();
            // Every later filter, order and cache works from this single list, and the caches are
            // keyed by these candidate objects, so the list is never rebuilt during the run.
            var allCandidates = scopedGroups.SelectMany(group => group.Candidates).ToList();
            // Computed once from all candidates and the base spots; the targets feed the daily
            // insertion scheduler and the distribution score used when re-ranking by dispersion
            // cost.
            var channelDateTargets = BuildChannelDateTargets(allCandidates, baseAssignments);

            progress?.Report(("Building initial solution", "Creating the first feasible Autofill proposal."));
            // Each metric starts from its own stats of the base assignments, so a pick is counted
            // once per metric and the caller's current stats stay untouched. The map is only
            // replaced if refinement completes.
            var statsByMetric = Enum.GetValues(typeof(AutoFillV2MetricType)).Cast<AutoFillV2MetricType>().ToDictionary(metric => metric, metric => CalculateStats(baseAssignments, _intervalMode, metric));
            // A copy, so the base list stays as it was and Except can later separate this run's
            // placements from it.
            var proposedAssignments = new List<AutoFillV2Assignment>(baseAssignments);
            // Terms that already hold base spots start out as used.
            var usedTermIds = baseAssignments.Select(assignment => assignment.ScopedTerm.Term.Xmptermid).ToHashSet();
            // True in uniform dispersion mode, where it turns on the dispersity gate and, when no
            // percentage order applies, the session's deficit-weighted interval and date orders
            // instead of plain rotation.
            var ignorePricePerSecond = IsUniformDispersionMode();
            // ToDictionary throws on a duplicate key, so the row keys of every table must be
            // unique before the run starts.
            var groupRowsByKey = _groupRows.ToDictionary(row => row.Key);
            var channelRowsByKey = _channelRows.ToDictionary(row => row.Key);
            var dateRowsByKey = _dayRows.ToDictionary(row => row.Key);
            var dayPartRowsByKey = _dayPartRows.ToDictionary(row => row.Key);
            // Channel rows with a null group key are pooled under the empty string, the same key
            // GetChannelAssignmentUsageCost falls back to.
            var channelRowsByGroup = _channelRows.GroupBy(row => row.GroupKey ?? string.Empty).ToDictionary(group => group.Key, group => group.ToList());
            // Keyed by the row Key, yet probed with a channel key when deciding whether a channel
            // uses its own day-part split.
            var channelDayPartRowsByChannel = _channelDayPartRows.ToDictionary(row => row.Key);
            var intervalRowsByKey = _intervalSpotRows.ToDictionary(row => row.Key);
            // Intervals are ordered by their earliest candidate date, so an interval whose first
            // free term is on day 3 follows one that starts on day 1, whatever their keys.
            var intervalBaseOrder = allCandidates
                .GroupBy(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode))
                .OrderBy(group => group.Min(candidate => candidate.ScopedTerm.Date))
                .Select(group => group.Key)
                .ToList();
            // Per interval, the dates that have candidates, earliest first; this is the base order
            // for date rotation and for day-deficit ordering.
            var datesByInterval = allCandidates
                .GroupBy(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode))
                .ToDictionary(
                    group => group.Key,
                    group => DistinctPreserveOrder(group.OrderBy(candidate => candidate.ScopedTerm.Date).Select(candidate => candidate.ScopedTerm.Date)));
            // The group table's keys come first, then groups known only from candidates, so
            // rotation and deficit ties follow table order.
            var groupOrder = DistinctPreserveOrder(_groupRows.Select(row => row.Key).Concat(allCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)));
            // Only channels with a table row are in a group's rotation; channels known only from
            // candidates are appended by the order builders after these.
            var groupRotation = channelRowsByGroup.ToDictionary(
                group => group.Key,
                group => DistinctPreserveOrder(group.Value.Select(row => row.Key)));
            var dayPartOrder = DistinctPreserveOrder(_dayPartRows.Select(row => row.Key).Concat(allCandidates.Select(candidate => candidate.ScopedTerm.DayPartKey)));
            // Each scope spot contributes only the first character of its spotcode, which needs a
            // non-empty code; candidate spotcodes follow, and spotKeys holds the same order as
            // one-character strings for the order helpers.
            var spotOrder = DistinctPreserveOrder(_scopeSpots.Select(spot => spot.spotcode[0]).Concat(allCandidates.Select(candidate => candidate.Spotcode))).ToList();
            var spotKeys = spotOrder.Select(spot => spot.ToString()).ToList();
            // Capacity is the number of free terms with candidates in each interval or date, the
            // limit WouldExceedMediaPlanCapacity measures against.
            var intervalCapacityByKey = scopedGroups.GroupBy(group => GetIntervalKey(group.Term.Date, _intervalMode)).ToDictionary(group => group.Key, group => group.Count());
            var dateCapacityByDate = scopedGroups.GroupBy(group => group.Term.Date).ToDictionary(group => group.Key, group => group.Count());
            // Rotation cursors start at zero on every call and move after each pick, following the
            // keys actually placed.
            var intervalCursor = 0;
            var intervalDateCursorByKey = intervalBaseOrder.ToDictionary(interval => interval, _ => 0);
            var groupCursor = 0;
            var groupChannelCursorByGroup = groupRotation.ToDictionary(kv => kv.Key, _ => 0);
            var spotCursorByInterval = intervalBaseOrder.ToDictionary(interval => interval, _ => 0);
            // Every selection count is seeded from base assignments only, so kept spots already
            // weigh against their group, channel, day part and spot when options are ranked by
            // usage.
            var scopedGroupSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.GroupKey)
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedChannelSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.ChannelKey)
                .ToDictionary(group => group.Key, group => group.Count());
            // Composite keys are built with MakeMatrixKey, interval or date first, then the
            // dimension; dates are written as invariant yyyy-MM-dd so the key does not depend on
            // the current culture.
            var scopedGroupSelectionCountsByInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.GroupKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedChannelSelectionCountsByInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.ChannelKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedGroupSelectionCountsByDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.GroupKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedChannelSelectionCountsByDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.ChannelKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedDayPartSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.DayPartKey)
                .ToDictionary(group => group.Key, group => group.Count());
            // Each MakeMatrixKey call adds one level: interval or date, then channel, then day
            // part; the spot maps below add the spotcode as the innermost level.
            var scopedDayPartSelectionCountsByChannelInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.ChannelKey), assignment.ScopedTerm.DayPartKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedDayPartSelectionCountsByChannelDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.ChannelKey), assignment.ScopedTerm.DayPartKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedDayPartSelectionCountsByInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.DayPartKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedDayPartSelectionCountsByDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.DayPartKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.Spotcode.ToString())
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCountsByChannelInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.ChannelKey), assignment.Spotcode.ToString()))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCountsByChannelDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.ChannelKey), assignment.Spotcode.ToString()))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCountsByChannelIntervalDayPart = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(MakeMatrixKey(MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.ChannelKey), assignment.ScopedTerm.DayPartKey), assignment.Spotcode.ToString()))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCountsByChannelDateDayPart = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(MakeMatrixKey(MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.ChannelKey), assignment.ScopedTerm.DayPartKey), assignment.Spotcode.ToString()))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCountsByInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.Spotcode.ToString()))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedSpotSelectionCountsByDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.Spotcode.ToString()))
                .ToDictionary(group => group.Key, group => group.Count());
            // Every program that has a candidate starts with factor 1.
            var programDispersity = allCandidates.Select(candidate => candidate.ScopedTerm.Tuple.MediaPlan.xmpid).Distinct().ToDictionary(xmpid => xmpid, _ => 1m);
            foreach (var assignment in baseAssignments)
            {
                var existingXmpid = assignment.ScopedTerm.Tuple.MediaPlan.xmpid;
                // Each base spot multiplies its program's factor by GetDispersionFactor once, so
                // two base spots with factor f give f times f; a program with no candidate is
                // started at 1 by GetValueOrDefault.
                programDispersity[existingXmpid] = programDispersity.GetValueOrDefault(existingXmpid, 1m) * GetDispersionFactor();
            }
            var intervalAssignmentCounts = baseAssignments
                .GroupBy(assignment => GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode))
                .ToDictionary(group => group.Key, group => group.Count());
            var dateAssignmentCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.Date)
                .ToDictionary(group => group.Key, group => group.Count());
            // Only base spots on low-AMR-confidence terms are counted, per program week, as the
            // starting load for the low-confidence weekly cap.
            var lowConfidenceAssignmentsPerWeek = baseAssignments
                .Where(assignment => HasLowAmrConfidence(assignment.ScopedTerm))
                .GroupBy(assignment => GetProgramWeekKey(assignment.ScopedTerm))
                .ToDictionary(group => group.Key, group => group.Count());
            // Keyed by candidate so a bundle or slot key is built once per call; the hard-zero
            // cache is filled in full just below rather than on demand.
            var candidateBundleCache = new Dictionary<AutoFillV2Candidate, List<AutoFillV2Assignment>>();
            var hardZeroCache = new Dictionary<AutoFillV2Candidate, bool>();
            var allocationKeyCache = new Dictionary<AutoFillV2Candidate, string>();
            // The session receives these same dictionary, list and set instances, so the local
            // functions here read whatever the session changes in them.
            var session = new FillSession
            {
                Owner = this,
                overwriteExisting = overwriteExisting,
                allCandidates = allCandidates,
                statsByMetric = statsByMetric,
                groupMetric = groupMetric,
                channelMetric = channelMetric,
                dayPartMetric = dayPartMetric,
                channelDayPartMetric = channelDayPartMetric,
                intervalMetric = intervalMetric,
                dayMetric = dayMetric,
                groupRowsByKey = groupRowsByKey,
                channelRowsByKey = channelRowsByKey,
                dayRowsByKey = dateRowsByKey,
                dayPartRowsByKey = dayPartRowsByKey,
                channelDayPartRowsByChannel = channelDayPartRowsByChannel,
                intervalRowsByKey = intervalRowsByKey,
                proposedAssignments = proposedAssignments,
                usedTermIds = usedTermIds,
                hardZeroCache = hardZeroCache,
                candidateBundleCache = candidateBundleCache,
                lowConfidenceAssignmentsPerWeek = lowConfidenceAssignmentsPerWeek,
                ignorePricePerSecond = ignorePricePerSecond,
                programDispersity = programDispersity,
                intervalBaseOrder = intervalBaseOrder,
                datesByInterval = datesByInterval,
                intervalAssignmentCounts = intervalAssignmentCounts,
                intervalCapacityByKey = intervalCapacityByKey,
                dateAssignmentCounts = dateAssignmentCounts,
                dateCapacityByDate = dateCapacityByDate,
                groupSelectionCounts = scopedGroupSelectionCounts,
                channelSelectionCounts = scopedChannelSelectionCounts,
                groupSelectionCountsByInterval = scopedGroupSelectionCountsByInterval,
                channelSelectionCountsByInterval = scopedChannelSelectionCountsByInterval,
                groupSelectionCountsByDate = scopedGroupSelectionCountsByDate,
                channelSelectionCountsByDate = scopedChannelSelectionCountsByDate,
                dayPartSelectionCounts = scopedDayPartSelectionCounts,
                dayPartSelectionCountsByChannelInterval = scopedDayPartSelectionCountsByChannelInterval,
                dayPartSelectionCountsByChannelDate = scopedDayPartSelectionCountsByChannelDate,
                dayPartSelectionCountsByInterval = scopedDayPartSelectionCountsByInterval,
                dayPartSelectionCountsByDate = scopedDayPartSelectionCountsByDate,
                spotSelectionCounts = scopedSpotSelectionCounts,
                spotSelectionCountsByChannelInterval = scopedSpotSelectionCountsByChannelInterval,
                spotSelectionCountsByChannelDate = scopedSpotSelectionCountsByChannelDate,
                spotSelectionCountsByChannelIntervalDayPart = scopedSpotSelectionCountsByChannelIntervalDayPart,
                spotSelectionCountsByChannelDateDayPart = scopedSpotSelectionCountsByChannelDateDayPart,
                spotSelectionCountsByInterval = scopedSpotSelectionCountsByInterval,
                spotSelectionCountsByDate = scopedSpotSelectionCountsByDate
            };
            // The hard-zero verdict depends only on term and spotcode, so it is computed once for
            // every candidate before the first pick.
            foreach (var candidate in allCandidates)
            {
                hardZeroCache[candidate] = ViolatesHardZeroRule(candidate.ScopedTerm, candidate.Spotcode);
            }

            // Counts of this run's own placements; the base spots may sit on terms that take no
            // candidate, so they do not count against the capacity of free terms.
            var baseIntervalCounts = new Dictionary<string, int>(intervalAssignmentCounts);
            var baseDateCounts = new Dictionary<DateOnly, int>(dateAssignmentCounts);
            // In uniform mode each channel's least used program sets the floor; rebuilt after
            // every pick.
            Dictionary<string, decimal> minimumDispersityByChannel = null;

            // Date keys for usage lookups and dispersion cells go through DayKey.
            string MakeDateDispersionKey(DateOnly date) => DayKey(date);
            List<AutoFillV2Assignment> BuildAssignmentsForCandidate(AutoFillV2Candidate candidate) => session.GetAssignmentBundle(candidate);
            decimal GetProposedMetricValue() => session.GetProposedMetricValue();
            // The same comparison ends the loop at the top of a pass and, for a Maximum goal, in
            // the loop condition.
            bool ReachesTarget() => GetProposedMetricValue() >= _desiredValue;

            // Lifts a cap once it alone keeps a Minimum group or channel row from being filled.
            void RefreshAllocationTargets() => session.RelaxCapsIfBlocked();

            // A term whose air date has come since the window was opened can no longer be filled.
            bool IsInsufficientRemainingTime(AutoFillV2Candidate candidate) =>
                candidate.ScopedTerm.Date <= DateOnly.FromDateTime(DateTime.Today);

            // Uniform dispersion gives every program of a channel its turn: a program waits while
            // another program of its channel with a free, allowed term has been picked less.
            bool IsBelowMinimumDispersity(AutoFillV2Candidate candidate)
            {
                // Outside uniform dispersion no program ever waits.
                if (!ignorePricePerSecond) return false;
                // Rebuilt lazily after AddAssignmentFromCandidate clears it, from candidates that
                // pass the hard constraints; a channel's floor is the smallest factor among the
                // programs of those candidates.
                minimumDispersityByChannel ??= allCandidates
                    .Where(item => !ViolatesHardConstraints(item))
                    .GroupBy(item => item.ScopedTerm.ChannelKey)
                    .ToDictionary(group => group.Key, group => group.Min(item => programDispersity.GetValueOrDefault(item.ScopedTerm.Tuple.MediaPlan.xmpid, 1m)));
                // A channel with no allowed candidate gets decimal.MaxValue as its floor, so its
                // programs never wait; with a floor of 1, a program already at a factor above 1
                // waits until its channel's other programs are raised too.
                return programDispersity.GetValueOrDefault(candidate.ScopedTerm.Tuple.MediaPlan.xmpid, 1m)
                    > minimumDispersityByChannel.GetValueOrDefault(candidate.ScopedTerm.ChannelKey, decimal.MaxValue);
            }

            bool WouldExceedMediaPlanCapacity(AutoFillV2Candidate candidate)
            {
                // Capacity counts only this run's placements: the current count minus the base
                // count, plus the pick under test.
                var intervalKey = GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode);
                var date = candidate.ScopedTerm.Date;
                // Either the interval or the date can reject the pick; both go through Occupancy,
                // which has to stay at or below 1.
                return Occupancy(intervalAssignmentCounts.GetValueOrDefault(intervalKey) - baseIntervalCounts.GetValueOrDefault(intervalKey) + 1, intervalCapacityByKey.GetValueOrDefault(intervalKey)) > 1m
                    || Occupancy(dateAssignmentCounts.GetValueOrDefault(date) - baseDateCounts.GetValueOrDefault(date) + 1, dateCapacityByDate.GetValueOrDefault(date)) > 1m;
            }

            // A cap is lifted when the caller asks for it or once the session has relaxed it. The
            // window sets no average-cost or effective-media goal, so no reason is ever recorded.
            bool ViolatesHardConstraints(
                AutoFillV2Candidate candidate,
                bool ignoreLowConfidenceWeeklyCap = false,
                bool ignoreMaximumPercentageCaps = false,
                bool recordLowConfidenceWeeklyReason = false,
                bool recordMaximumPercentageReason = false) =>
                !session.CanAssign(
                    candidate,
                    !(ignoreLowConfidenceWeeklyCap || session.lowConfidenceWeeklyCapRelaxed),
                    !(ignoreMaximumPercentageCaps || session.maximumPercentageCapsRelaxed));

            // These three are fixed at false, so the recording arguments built from them in the
            // filters below are fixed values too.
            bool HasMinAvgCost() => false;
            bool HasMaxAvgCost() => false;
            bool HasMinAvgEffmedia() => false;

            // True when a free term is held back by the one-per-week cap on low-confidence AMR
            // programs; capLifted tells that the cap is already lifted, and then nothing can exceed it.
            bool WouldExceedLowAmrWeeklyCap(bool capLifted) => !capLifted && allCandidates.Any(candidate =>
                !usedTermIds.Contains(candidate.ScopedTerm.Term.Xmptermid)
                && !WouldFitWeekCapacityForLowConfidenceAmr(candidate, proposedAssignments));

            // These wrappers only forward to the session, so each order and deficit reflects the
            // session's counters at the moment of the call.
            List<string> BuildDayPercentageOrder(List<AutoFillV2Candidate> candidates) => session.GetIntervalsByDayDeficit(candidates);
            List<string> BuildDeficitWeightedOrder(List<AutoFillV2Candidate> candidates) => session.GetOrderedIntervals(candidates);
            List<DateOnly> BuildDateUsageOrder(string intervalKey, List<AutoFillV2Candidate> candidates) => session.GetOrderedDates(intervalKey, candidates);
            decimal GetIntervalAllocationCost(string intervalKey) => session.GetIntervalDeficit(intervalKey);
            decimal GetDayAllocationCost(DateOnly date) => session.GetDayDeficit(date);
            decimal GetGroupAllocationCost(string groupKey) => session.GetGroupDeficit(groupKey);
            decimal GetDayPartAllocationCost(string dayPartKey) => session.GetDayPartDeficit(dayPartKey);
            decimal GetChannelDayPartCost(string channelKey, string dayPartKey) => session.GetChannelDayPartDeficit(channelKey, dayPartKey);
            // Spot keys are one-character strings, so their first character is the spotcode.
            decimal GetSpotcodeAllocationCost(string intervalKey, string spotKey) => session.GetIntervalSpotDeficit(intervalKey, spotKey[0]);

            // A group ranks by the largest deficit among its channels.
            decimal GetChannelAllocationCost(string groupKey) => channelRowsByGroup
                .GetValueOrDefault(groupKey, new List<AutoFillV2PercentRow>())
                .Select(row => session.GetChannelDeficit(groupKey, row.Key))
                .DefaultIfEmpty(decimal.MinValue)
                .Max();

            // A channel without a table row, or with a null group, is looked up under the empty
            // group key.
            decimal GetChannelAssignmentUsageCost(string channelKey) => session.GetChannelDeficit(
                channelRowsByKey.TryGetValue(channelKey, out var channelRow) ? channelRow.GroupKey ?? string.Empty : string.Empty,
                channelKey);

            // Cost per unit of the metric; a candidate that brings nothing of it sorts last.
            decimal GetMetricAssignmentCost(AutoFillV2MetricType metric, AutoFillV2Candidate candidate)
            {
                // The metric value of the whole bundle the candidate would add, not of a single
                // spot.
                var value = session.GetBundleMetricValue(candidate, metric);
                // Example: an average cost of 100, a bundle of 2 and a value of 40 give 100 × 2 /
                // 40 = 5; a zero or negative value gives decimal.MaxValue.
                return value > 0m ? session.GetAverageAssignmentCost(candidate) * session.GetAssignmentBundle(candidate).Count / value : decimal.MaxValue;
            }

            decimal GetDispersionCost(AutoFillV2Candidate candidate) => session.GetCandidateCost(candidate);

            // Candidates that move the enabled targets the same way share one slot.
            string CreateProposalSlot(AutoFillV2Candidate candidate)
            {
                // The slot key comes from the bundle, so it is computed once per candidate and
                // reused on every pass.
                if (!allocationKeyCache.TryGetValue(candidate, out var key))
                {
                    key = GetAllocationKey(session.GetAssignmentBundle(candidate));
                    allocationKeyCache[candidate] = key;
                }

                return key;
            }

            void AddAssignmentFromCandidate(AutoFillV2Candidate candidate)
            {
                // The pick is applied through the session, which owns the shared counters.
                session.ApplyCandidate(candidate);
                // Clearing forces the per-channel floor to be rebuilt from the new dispersity
                // factors at the next check.
                minimumDispersityByChannel = null;
            }

            // Ranks the options of one level: positive deficits first, largest first, then lower
            // date, interval and global usage, then the smaller surplus, then base position.
            List<string> BuildScopedDeficitOrder(
                IEnumerable<string> availableOptions,
                IList<string> baseOrder,
                Func<string, decimal> deficitSelector,
                IReadOnlyDictionary<string, int> globalUsageCounts,
                IReadOnlyDictionary<string, int> intervalUsageCounts,
                IReadOnlyDictionary<string, int> dateUsageCounts,
                string intervalKey,
                DateOnly date)
            {
                var dateKey = MakeDateDispersionKey(date);
                // Options found in the base order keep that order; options missing from it are
                // appended in the order they arrive.
                var ordered = DistinctPreserveOrder(baseOrder.Where(availableOptions.Contains));
                ordered.AddRange(DistinctPreserveOrder(availableOptions.Where(option => !ordered.Contains(option))));
                // Example: deficits A 3, B 0 and C -2 with equal usage give A, B, C; A leads as
                // the only positive one, and B's surplus of 0 beats C's 2.
                return ordered
                    .Select((option, index) => new { Option = option, Index = index, Deficit = deficitSelector(option), DateUsage = GetUsageCount(dateUsageCounts, dateKey, option), IntervalUsage = GetUsageCount(intervalUsageCounts, intervalKey, option), GlobalUsage = globalUsageCounts.GetValueOrDefault(option) })
                    .OrderByDescending(item => item.Deficit > 0m)
                    .ThenByDescending(item => item.Deficit > 0m ? item.Deficit : 0m)
                    .ThenBy(item => item.DateUsage)
                    .ThenBy(item => item.IntervalUsage)
                    .ThenBy(item => item.GlobalUsage)
                    .ThenBy(item => item.Deficit > 0m ? 0m : Math.Abs(item.Deficit))
                    .ThenBy(item => item.Index)
                    .Select(item => item.Option)
                    .ToList();
            }

            // Ranks options only by usage, date first, then interval, then global; the rotation of
            // the base order only breaks ties.
            List<string> BuildScopedUsageOrder(
                IEnumerable<string> availableOptions,
                IList<string> baseOrder,
                IReadOnlyDictionary<string, int> globalUsageCounts,
                IReadOnlyDictionary<string, int> intervalUsageCounts,
                IReadOnlyDictionary<string, int> dateUsageCounts,
                string intervalKey,
                DateOnly date,
                int cursor)
            {
                var dateKey = MakeDateDispersionKey(date);
                // Base-order options come first, the rest after them, and the whole list is
                // rotated by cursor, so the cursor set after the last pick decides which option
                // wins an equal-usage tie.
                var rotated = RotateListIterative(DistinctPreserveOrder(baseOrder.Where(availableOptions.Contains)).Concat(DistinctPreserveOrder(availableOptions.Where(option => !baseOrder.Contains(option)))).ToList(), cursor);

                // OrderBy is stable, and the last ThenBy on the rotated index keeps rotation order
                // among equal counts.
                return rotated
                    .OrderBy(option => GetUsageCount(dateUsageCounts, dateKey, option))
                    .ThenBy(option => GetUsageCount(intervalUsageCounts, intervalKey, option))
                    .ThenBy(option => globalUsageCounts.GetValueOrDefault(option))
                    .ThenBy(option => rotated.IndexOf(option))
                    .ToList();
            }

            // Built once with the day metric's starting stats and the channel-date targets; each
            // pass runs the filtered candidates through it before any ordering.
            Func<List<AutoFillV2Candidate>, List<AutoFillV2Candidate>> insertionScheduler = CreateDailyInsertionScheduler(statsByMetric[dayMetric], channelDateTargets, BuildAssignmentsForCandidate);

            // A stop raised in the loop or in refinement jumps to the catch, skipping the rest of
            // the try, including the replacement of the assignments and stats.
            try
            {
                // Each pass places at most one candidate; passes end when the target is reached,
                // no candidate remains, no pick is found, or a stop is raised.
                do
                {
                    // Runs at the start of every pass when an execution is given; with a null
                    // execution there are no checkpoints here.
                    execution?.Checkpoint();
                    if (ReachesTarget())
                    {
                        break;
                    }

                    // Caps are relaxed before filtering, so a cap lifted here already applies to
                    // this pass.
                    RefreshAllocationTargets();

                    // Strict filter: the term's date must be after today, its program must not be
                    // waiting in uniform mode, the interval and date must have room, and the
                    // session must accept it with the caps enforced unless already relaxed.
                    var remainingCandidates = allCandidates.Where(candidate =>
                            !IsInsufficientRemainingTime(candidate)
                            && !IsBelowMinimumDispersity(candidate)
                            && !WouldExceedMediaPlanCapacity(candidate)
                            && !ViolatesHardConstraints(
                                candidate,
                                recordLowConfidenceWeeklyReason: HasMinAvgCost() || HasMaxAvgCost(),
                                recordMaximumPercentageReason: !HasMinAvgEffmedia() && !HasMinAvgCost()))
                        .ToList();
                    // First relaxation step. It runs only when nothing passes the strict filter,
                    // and only once per call, because the flag latches. It drops the
                    // low-confidence weekly cap. On this first attempt it also drops the
                    // maximum-percentage caps, since they have not been relaxed yet. The flag is the
                    // session's, so the strict filter of later passes leaves the weekly cap lifted.
                    if (remainingCandidates.Count == 0
                        && !session.lowConfidenceWeeklyCapRelaxed
                        && WouldExceedLowAmrWeeklyCap(capLifted: false))
                    {
                        // Ignores the weekly cap and, while the maximum-percentage caps are still
                        // in force, ignores those too.
                        var relaxedCandidates = allCandidates.Where(candidate =>
                                !IsInsufficientRemainingTime(candidate)
                                && !IsBelowMinimumDispersity(candidate)
                                && !WouldExceedMediaPlanCapacity(candidate)
                                && !ViolatesHardConstraints(
                                    candidate,
                                    ignoreLowConfidenceWeeklyCap: true,
                                    ignoreMaximumPercentageCaps: !session.maximumPercentageCapsRelaxed,
                                    recordLowConfidenceWeeklyReason: HasMinAvgCost() || HasMaxAvgCost(),
                                    recordMaximumPercentageReason: !HasMinAvgEffmedia() && !HasMinAvgCost()))
                            .ToList();

                        // The flag latches only when the relaxed filter finds something; otherwise
                        // the pass goes on with the empty list.
                        if (relaxedCandidates.Count > 0)
                        {
                            session.lowConfidenceWeeklyCapRelaxed = true;
                            remainingCandidates = relaxedCandidates;
                        }
                    }
                    // Second relaxation step, reached while the list is still empty and the
                    // maximum-percentage caps are still in force, under the same weekly-cap test
                    // as the first step.
                    if (remainingCandidates.Count == 0 && !session.maximumPercentageCapsRelaxed && WouldExceedLowAmrWeeklyCap(capLifted: false))
                    {
                        // Keeps the weekly cap unless the session has already lifted it and
                        // ignores only the maximum-percentage caps.
                        var relaxedCandidates = allCandidates.Where(candidate =>
                                !IsInsufficientRemainingTime(candidate)
                                && !IsBelowMinimumDispersity(candidate)
                                && !WouldExceedMediaPlanCapacity(candidate)
                                && !ViolatesHardConstraints(
                                    candidate,
                                    ignoreMaximumPercentageCaps: true,
                                    recordLowConfidenceWeeklyReason: HasMinAvgCost() || HasMaxAvgCost(),
                                    recordMaximumPercentageReason: !HasMinAvgEffmedia() && !HasMinAvgCost()))
                            .ToList();
                        if (relaxedCandidates.Count > 0)
                        {
                            // Latches like the first flag, so the strict filter of later passes
                            // leaves these caps lifted.
                            session.maximumPercentageCapsRelaxed = true;
                            remainingCandidates = relaxedCandidates;
                        }
                    }
                    // With nothing left even after relaxing, the greedy loop ends and refinement
                    // runs on what was placed.
                    if (remainingCandidates.Count == 0) break;
                    // The scheduler's result replaces the filtered list, so the walk below sees
                    // only what it returns.
                    remainingCandidates = insertionScheduler(remainingCandidates);
                    // Interval order by mode: interval-spot percentages rank by interval deficit;
                    // day percentages use the session's day-deficit order; uniform dispersion its
                    // deficit-weighted order; otherwise the base order, kept to intervals with
                    // candidates, rotates from intervalCursor.
                    var intervalOrder = !_useIntervalSpotPercentages
                        ? _useDayPercentages
                            ? BuildDayPercentageOrder(remainingCandidates)
                            : ignorePricePerSecond
                                ? BuildDeficitWeightedOrder(remainingCandidates)
                            : RotateListIterative(intervalBaseOrder.Where(intervalKey => remainingCandidates.Any(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode) == intervalKey)).ToList(), intervalCursor)
                        : OrderPrimaryOptions(remainingCandidates.Select(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode)), intervalBaseOrder, GetIntervalAllocationCost);
                    // The walk below fills these; the first option at each level that holds a
                    // candidate decides the pick.
                    AutoFillV2Candidate chosen = null;
                    string chosenIntervalKey = null;
                    DateOnly chosenDate = default;
                    string chosenGroupKey = null;
                    string chosenChannelKey = null;
                    string chosenDayPartKey = null;
                    char chosenSpotcode = '\0';
                    // The empty check at each level lets an order contain keys without candidates;
                    // those keys are skipped.
                    foreach (var intervalKey in intervalOrder)
                    {
                        var intervalCandidates = remainingCandidates.Where(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode) == intervalKey).ToList();
                        if (intervalCandidates.Count == 0) continue;

                        // The interval's dates in ascending order, kept to those with candidates.
                        var availableDates = datesByInterval.GetValueOrDefault(intervalKey, new List<DateOnly>()).Where(date => intervalCandidates.Any(candidate => candidate.ScopedTerm.Date == date)).ToList();
                        // Date order by mode: day percentages rank by day deficit; uniform
                        // dispersion uses the session's usage order; otherwise the dates rotate
                        // from this interval's own cursor.
                        var dateOrder = _useDayPercentages
                            ? OrderPrimaryOptions(availableDates, datesByInterval.GetValueOrDefault(intervalKey, new List<DateOnly>()), GetDayAllocationCost)
                            : ignorePricePerSecond
                                ? BuildDateUsageOrder(intervalKey, intervalCandidates)
                            : RotateListIterative(availableDates, intervalDateCursorByKey.GetValueOrDefault(intervalKey));
                        foreach (var date in dateOrder)
                        {
                            var dateCandidates = intervalCandidates.Where(candidate => candidate.ScopedTerm.Date == date).ToList();
                            if (dateCandidates.Count == 0) continue;

                            // Group order by mode: group percentages rank by group deficit;
                            // channel percentages rank each group by the largest deficit among its
                            // channels; otherwise usage decides, with the shared group cursor for
                            // ties.
                            var groupOrderForDate = _useGroupPercentages
                                ? BuildScopedDeficitOrder(DistinctPreserveOrder(dateCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)), groupOrder, GetGroupAllocationCost, scopedGroupSelectionCounts, scopedGroupSelectionCountsByInterval, scopedGroupSelectionCountsByDate, intervalKey, date)
                                : _useChannelPercentages
                                    ? BuildScopedDeficitOrder(DistinctPreserveOrder(dateCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)), groupOrder, GetChannelAllocationCost, scopedGroupSelectionCounts, scopedGroupSelectionCountsByInterval, scopedGroupSelectionCountsByDate, intervalKey, date)
                                : BuildScopedUsageOrder(DistinctPreserveOrder(dateCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)), groupOrder, scopedGroupSelectionCounts, scopedGroupSelectionCountsByInterval, scopedGroupSelectionCountsByDate, intervalKey, date, groupCursor);
                            foreach (var groupKey in groupOrderForDate)
                            {
                                var groupCandidates = dateCandidates.Where(candidate => candidate.ScopedTerm.GroupKey == groupKey).ToList();
                                if (groupCandidates.Count == 0) continue;

                                // The base order is the group's channel rotation, or the
                                // candidates' own channels when the group has no rows; channel
                                // percentages rank by deficit, otherwise usage decides with this
                                // group's cursor.
                                var channelOrder = _useChannelPercentages
                                    ? BuildScopedDeficitOrder(DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey)), groupRotation.GetValueOrDefault(groupKey, DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey))), GetChannelAssignmentUsageCost, scopedChannelSelectionCounts, scopedChannelSelectionCountsByInterval, scopedChannelSelectionCountsByDate, intervalKey, date)
                                    : BuildScopedUsageOrder(DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey)), groupRotation.GetValueOrDefault(groupKey, DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey))), scopedChannelSelectionCounts, scopedChannelSelectionCountsByInterval, scopedChannelSelectionCountsByDate, intervalKey, date, groupChannelCursorByGroup.GetValueOrDefault(groupKey));
                                foreach (var channelKey in channelOrder)
                                {
                                    var channelCandidates = groupCandidates.Where(candidate => candidate.ScopedTerm.ChannelKey == channelKey).ToList();
                                    if (channelCandidates.Count == 0) continue;

                                    // The per-channel day-part split applies only if that table
                                    // has a row for this channel; the standalone day-part split is
                                    // used only when it does not.
                                    var useChannelDayPartPercentages = _useChannelDayPartPercentages && channelDayPartRowsByChannel.ContainsKey(channelKey);
                                    var useStandaloneDayPartPercentages = !useChannelDayPartPercentages && _useDayPartPercentages;
                                    // These keys address the nested selection counts in the order
                                    // date or interval, then channel.
                                    var dateChannelKey = MakeMatrixKey(MakeDateDispersionKey(date), channelKey);
                                    var intervalChannelKey = MakeMatrixKey(intervalKey, channelKey);

                                    // With no day-part split, spotcodes are chosen straight at
                                    // channel level and the day part is taken from the chosen
                                    // candidate.
                                    if (!useChannelDayPartPercentages && !useStandaloneDayPartPercentages)
                                    {
                                        var spotcodes = DistinctPreserveOrder(channelCandidates.Select(candidate => candidate.Spotcode.ToString()));
                                        // Without interval-spot percentages, spotcodes rotate from
                                        // this interval's spot cursor with usage counted per
                                        // channel and date, channel and interval, and overall;
                                        // with them, the interval-spot deficit leads.
                                        var orderedSpotcodes = !_useIntervalSpotPercentages
                                            ? OrderSecondaryOptionsWithRotation(
                                                spotcodes,
                                                spotKeys,
                                                scopedSpotSelectionCountsByChannelDate,
                                                dateChannelKey,
                                                scopedSpotSelectionCountsByChannelInterval,
                                                intervalChannelKey,
                                                scopedSpotSelectionCounts,
                                                spotCursorByInterval.GetValueOrDefault(intervalKey),
                                                null)
                                            : OrderSecondaryOptions(
                                                spotcodes,
                                                spotKeys,
                                                option => GetSpotcodeAllocationCost(intervalKey, option),
                                                scopedSpotSelectionCountsByChannelDate,
                                                dateChannelKey,
                                                scopedSpotSelectionCountsByChannelInterval,
                                                intervalChannelKey,
                                                scopedSpotSelectionCounts,
                                                option => GetSpotcodeAllocationCost(intervalKey, option));

                                        foreach (var spotKey in orderedSpotcodes)
                                        {
                                            var spotcode = spotKey[0];
                                            var spotCandidate = channelCandidates.Where(candidate => candidate.Spotcode == spotcode).ToList();
                                            // Cheapest candidate by the channel metric wins, then
                                            // the lower price per second, and term index keeps the
                                            // choice stable.
                                            var orderedSpotCandidates = spotCandidate
                                                .OrderBy(candidate => GetMetricAssignmentCost(channelMetric, candidate))
                                                .ThenBy(candidate => candidate.ScopedTerm.PricePerSecond)
                                                .ThenBy(candidate => candidate.ScopedTerm.TermIndex)
                                                .ToList();
                                            // A spot key with no candidate in this channel is
                                            // skipped.
                                            if (orderedSpotCandidates.Count == 0) continue;

                                            chosen = orderedSpotCandidates.First();
                                            chosenIntervalKey = intervalKey;
                                            chosenDate = date;
                                            chosenGroupKey = groupKey;
                                            chosenChannelKey = channelKey;
                                            chosenDayPartKey = chosen.ScopedTerm.DayPartKey;
                                            chosenSpotcode = spotcode;
                                            break;
                                        }

                                        // A pick ends the channel walk; without one the next
                                        // channel is tried, and the day-part path below is never
                                        // taken for this channel.
                                        if (chosen is not null) break;
                                        continue;
                                    }

                                    // The day parts present among this channel's candidates.
                                    var dayPartKeys = DistinctPreserveOrder(channelCandidates.Select(candidate => candidate.ScopedTerm.DayPartKey));
                                    // With the per-channel split the cost is this channel's
                                    // day-part deficit, and the standalone deficit is passed last
                                    // only when that split is also on; otherwise the standalone
                                    // deficit serves in both places.
                                    var orderedDayParts = useChannelDayPartPercentages
                                        ? OrderSecondaryOptions(
                                            dayPartKeys,
                                            dayPartOrder,
                                            option => GetChannelDayPartCost(channelKey, option),
                                            scopedDayPartSelectionCountsByChannelDate,
                                            dateChannelKey,
                                            scopedDayPartSelectionCountsByChannelInterval,
                                            intervalChannelKey,
                                            scopedDayPartSelectionCounts,
                                            _useDayPartPercentages ? new Func<string, decimal>(GetDayPartAllocationCost) : null)
                                        : OrderSecondaryOptions(
                                            dayPartKeys,
                                            dayPartOrder,
                                            GetDayPartAllocationCost,
                                            scopedDayPartSelectionCountsByChannelDate,
                                            dateChannelKey,
                                            scopedDayPartSelectionCountsByChannelInterval,
                                            intervalChannelKey,
                                            scopedDayPartSelectionCounts,
                                            GetDayPartAllocationCost);
                                    foreach (var dayPartKey in orderedDayParts)
                                    {
                                        var dayPartCandidates = channelCandidates.Where(candidate => candidate.ScopedTerm.DayPartKey == dayPartKey).ToList();
                                        if (dayPartCandidates.Count == 0) continue;

                                        // The cell keys extend the date-channel and
                                        // interval-channel keys with the day part, matching the
                                        // nesting of the seeded day-part spot counts.
                                        var dayPartChannelKey = MakeMatrixKey(dateChannelKey, dayPartKey);

                                        var intervalDayPartKey = MakeMatrixKey(intervalChannelKey, dayPartKey);

                                        // The spotcodes present in this channel and day-part cell.
                                        var spotOrderForCell = DistinctPreserveOrder(dayPartCandidates.Select(candidate => candidate.Spotcode.ToString()));

                                        // The same choice of spot order as at channel level, but
                                        // with usage counted per channel, day part and date or
                                        // interval.
                                        var orderedScopedSpots = !_useIntervalSpotPercentages
                                            ? OrderSecondaryOptionsWithRotation(
                                                spotOrderForCell,
                                                spotKeys,
                                                scopedSpotSelectionCountsByChannelDateDayPart,
                                                dayPartChannelKey,
                                                scopedSpotSelectionCountsByChannelIntervalDayPart,
                                                intervalDayPartKey,
                                                scopedSpotSelectionCounts,
                                                spotCursorByInterval.GetValueOrDefault(intervalKey),
                                                null)
                                            : OrderSecondaryOptions(
                                                spotOrderForCell,
                                                spotKeys,
                                                option => GetSpotcodeAllocationCost(intervalKey, option),
                                                scopedSpotSelectionCountsByChannelDateDayPart,
                                                dayPartChannelKey,
                                                scopedSpotSelectionCountsByChannelIntervalDayPart,
                                                intervalDayPartKey,
                                                scopedSpotSelectionCounts,
                                                option => GetSpotcodeAllocationCost(intervalKey, option));

                                        foreach (var spotKey in orderedScopedSpots)
                                        {
                                            var spotcode = spotKey[0];
                                            var spotCandidate = dayPartCandidates.Where(candidate => candidate.Spotcode == spotcode).ToList();
                                            // Same order as the channel-level ranking above, now
                                            // within one day-part cell.
                                            var orderedSpotCandidates = spotCandidate
                                                .OrderBy(candidate => GetMetricAssignmentCost(channelMetric, candidate))
                                                .ThenBy(candidate => candidate.ScopedTerm.PricePerSecond)
                                                .ThenBy(candidate => candidate.ScopedTerm.TermIndex)
                                                .ToList();
                                            if (orderedSpotCandidates.Count == 0) continue;

                                            chosen = orderedSpotCandidates.First();
                                            chosenIntervalKey = intervalKey;
                                            chosenDate = date;
                                            chosenGroupKey = groupKey;
                                            chosenChannelKey = channelKey;
                                            // Here the day part is the cell being walked rather
                                            // than a value read back from the candidate.
                                            chosenDayPartKey = dayPartKey;
                                            chosenSpotcode = spotcode;
                                            break;
                                        }

                                        // Every level breaks as soon as a pick is set, so the walk
                                        // stops at the first candidate found.
                                        if (chosen is not null) break;
                                    }
                                    if (chosen is not null) break;
                                }
                                if (chosen is not null) break;
                            }
                            if (chosen is not null) break;
                        }
                        if (chosen is not null) break;
                    }
                    // A candidate whose group, channel or day-part key is null leaves a key unset
                    // and also ends the loop.
                    if (chosen is null || chosenIntervalKey is null || chosenGroupKey is null || chosenChannelKey is null || chosenDayPartKey is null)
                    {
                        break;
                    }

                    // With dispersion level 0 or any percentage target enabled, every remaining
                    // candidate is re-ranked by a quality-aware dispersion cost, and the pick from
                    // the walk only breaks ties.
                    if (_dispersionLevel == 0 || HasEnabledPercentageTargets())
                    {
                        var preferred = chosen;
                        // Each remaining candidate's dispersion cost comes from the session.
                        var costs = remainingCandidates.ToDictionary(candidate => candidate, GetDispersionCost);
                        // Example: costs of 10, 15 and 30 give a range of 20, so the candidate at
                        // 15 adds (15 - 10) / 20 = 0.25; when all costs are equal the range is 0
                        // and nothing is added.
                        var lowestDispersionCost = costs.Values.Min();
                        var dispersionCostRange = costs.Values.Max() - lowestDispersionCost;
                        // Scores are memoized per candidate for this pass only.
                        var qualityCosts = new Dictionary<AutoFillV2Candidate, decimal>();
                        int CreateProposalInsertionPreference(AutoFillV2Candidate candidate) => ReferenceEquals(candidate, preferred) ? 0 : 1;
                        // The distribution score of the stats with this candidate added, plus its
                        // dispersion cost scaled to 0..1 between the cheapest and dearest option.
                        decimal GetQualityAwareDispersionCost(AutoFillV2Candidate candidate)
                        {
                            if (!qualityCosts.TryGetValue(candidate, out var cost))
                            {
                                cost = ScoreCandidateDistribution(statsByMetric, session.GetAssignmentBundle(candidate), channelDateTargets)
                                    + (dispersionCostRange > 0m ? (costs[candidate] - lowestDispersionCost) / dispersionCostRange : 0m);
                                qualityCosts[candidate] = cost;
                            }

                            return cost;
                        }
                        // One representative per slot, so candidates that move the targets alike
                        // are compared once: the pick from the walk wins its own slot outright,
                        // elsewhere the lowest quality-aware cost, then term index, then spotcode.
                        var tiedCandidates = remainingCandidates
                            .GroupBy(CreateProposalSlot)
                            .Select(group => group
                                .OrderBy(candidate => CreateProposalInsertionPreference(candidate))
                                .ThenBy(candidate => GetQualityAwareDispersionCost(candidate))
                                .ThenBy(candidate => candidate.ScopedTerm.TermIndex)
                                .ThenBy(candidate => candidate.Spotcode)
                                .First())
                            .ToList();
                        var minimumCost = tiedCandidates.Min(candidate => GetQualityAwareDispersionCost(candidate));
                        var costRange = tiedCandidates.Max(candidate => GetQualityAwareDispersionCost(candidate)) - minimumCost;
                        // Across slots the lowest cost wins; the pick from the walk wins only an
                        // exact tie, then the lower term id and spotcode.
                        var flexibleCandidates = tiedCandidates
                            .OrderBy(candidate => GetQualityAwareDispersionCost(candidate))
                            .ThenBy(candidate => candidate == preferred ? 0 : 1)
                            .ThenBy(candidate => candidate.ScopedTerm.Term.Xmptermid)
                            .ThenBy(candidate => candidate.Spotcode)
                            .ToList();

                        // The keys are read again from the new pick, so the cursors below follow
                        // the candidate actually placed.
                        chosen = flexibleCandidates.First();
                        chosenIntervalKey = GetIntervalKey(chosen.ScopedTerm.Date, _intervalMode);
                        chosenDate = chosen.ScopedTerm.Date;
                        chosenGroupKey = chosen.ScopedTerm.GroupKey;
                        chosenChannelKey = chosen.ScopedTerm.ChannelKey;
                        chosenDayPartKey = chosen.ScopedTerm.DayPartKey;
                        chosenSpotcode = chosen.Spotcode;
                    }

                    // The session applies the pick, and the per-channel dispersity floor is
                    // cleared for the next pass.
                    AddAssignmentFromCandidate(chosen);
                    // Progress is reported whenever the number of assignments added beyond the
                    // base lands on a multiple of 25.
                    if ((proposedAssignments.Count - baseAssignments.Count) % 25 == 0)
                    {
                        // The message counts distinct term ids among the added assignments, which
                        // can be fewer than the assignments when a bundle adds several.
                        progress?.Report(("Building proposal", $"{proposedAssignments.Except(baseAssignments).Select(assignment => assignment.ScopedTerm.Term.Xmptermid).Distinct().Count()} Autofill insertions added."));
                    }
                    // Each rotation cursor is recomputed from the key just placed and feeds the
                    // rotations and usage orders of the next pass.
                    intervalCursor = GetNextCursorIterative(intervalBaseOrder, chosenIntervalKey);
                    intervalDateCursorByKey[chosenIntervalKey] = GetNextCursorIterative(datesByInterval.GetValueOrDefault(chosenIntervalKey, new List<DateOnly>()), chosenDate);
                    groupCursor = GetNextCursorIterative(groupOrder, chosenGroupKey);
                    groupChannelCursorByGroup[chosenGroupKey] = GetNextCursorIterative(groupRotation.GetValueOrDefault(chosenGroupKey, new List<string>()), chosenChannelKey);
                    // The spot cursor is kept per interval, so spot rotation in one interval does
                    // not shift another's.
                    spotCursorByInterval[chosenIntervalKey] = GetNextCursorIterative(spotOrder, chosenSpotcode);
                }
                while (_goalDirection != AutoFillV2ConstraintDirection.Maximum || !(GetProposedMetricValue() >= _desiredValue));

                // A last checkpoint before refinement, which receives the same execution for its
                // own checks.
                execution?.Checkpoint();
                // Refinement gets the base term ids so it can tell kept spots from this run's
                // placements.
                var refineResult = RefineIterativeAssignments(proposedAssignments, baseAssignments.Select(assignment => assignment.ScopedTerm.Term.Xmptermid).ToHashSet(), allCandidates, progress, execution);
                // Both locals are replaced only once refinement returns; a stop inside it leaves
                // the greedy list and the current map.
                proposedAssignments = refineResult.Item1;
                statsByMetric = refineResult.Item2;
            }
            catch (AutoFillV2StopRequestedException)
            {
                // The visible result is the state reached at the last confirmed checkpoint.
            }

            // Runs after a stop as well as after a finished run, so cancellation still throws
            // instead of returning a partial proposal.
            execution?.ThrowIfCancelled();
            // Base assignments are removed and the added ones grouped by term, so each term yields
            // one operation with the spotcode of its first added assignment.
            var operations = proposedAssignments
                .Except(baseAssignments)
                .GroupBy(assignment => assignment.ScopedTerm.Term.Xmptermid)
                .Select(group => group.First())
                .Select(assignment => new AutoFillV2ProposalOperation
                {
                    Xmpid = assignment.ScopedTerm.Tuple.MediaPlan.xmpid,
                    Xmptermid = assignment.ScopedTerm.Term.Xmptermid,
                    Spotcode = assignment.Spotcode
                })
                .ToList();
            progress?.Report(("Preparing proposal", $"{operations.Count} Autofill insertions added. Updating comparison tables."));
            // The proposal carries this run's settings and, as its stats, the entry of the current
            // map for the chosen metric type.
            return new AutoFillV2Proposal
            {
                Operations = operations,
                TargetTupleIds = _selectedTuples.Select(tuple => tuple.MediaPlan.xmpid).ToHashSet(),
                // Only editable terms: past spots stay, so overwrite must neither clear nor discount them.
                ScopedTermIds = _scopedTerms.Where(term => term.IsEditable).Select(term => term.Term.Xmptermid).ToHashSet(),
                Stats = statsByMetric[_metricType],
                MetricType = _metricType,
                IntervalMode = _intervalMode,
                DesiredValue = _desiredValue,
                OverwriteExisting = overwriteExisting,
                StoppedEarly = execution?.StopRequested == true
            };
        }
    }
}
