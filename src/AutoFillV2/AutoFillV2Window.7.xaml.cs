using Database.DataAccess.RepositoryClasses.Tables.PRG.AudioreqPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG.MediaPlanAllocationPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG.MediaPlanTermPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG.MediaPlanTuplePRG.CommercialPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG.MediaPlanTuplePRG.SpotPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG.MediaPlanTuplePRG.StationPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.MediaPlanPRG.SchedulePRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.RequiredSpotPRG;
using Database.DataAccess.RepositoryClasses.Tables.PRG.SpotinstPRG;
using Database.DTOs.AllocationDTO;
using Database.DTOs.AMRDTO;
using Database.DTOs.ConceptDTO.ConceptAudioMaterialSequence;
using Database.DTOs.ExportedSpotDTO;
using Database.DTOs.MediaPlanDTO;
using Database.DTOs.MediaPlanDTO.MediaPlanTupleDTO.CommercialDTO;
using Database.DTOs.MediaPlanDTO.MediaPlanTupleDTO.SpotDTO;
using Database.DTOs.MediaPlanDTO.MediaPlanTupleDTO.StationDTO;
using Database.DTOs.MediaPlanTermDTO;
using Database.DTOs.RequiredSpotDTO;
using Database.DTOs.ScheduleDTO;
using Database.DTOs.SpotinstDTO;
using Database.Entities;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AllocationDTOs = Database.DTOs.AllocationDTO;
using AMRDTOs = Database.DTOs.AMRDTO;
using CommercialDTOs = Database.DTOs.MediaPlanDTO.MediaPlanTupleDTO.CommercialDTO;
using ConceptDTOs = Database.DTOs.ConceptDTO.ConceptAudioMaterialSequence;
using ExportedDTOs = Database.DTOs.ExportedSpotDTO;
using LinqExpression = System.Linq.Expressions.Expression;
using MediaPlanDTOs = Database.DTOs.MediaPlanDTO;
using MediaPlanTermDTOs = Database.DTOs.MediaPlanTermDTO;
using RequiredSpotDTOs = Database.DTOs.RequiredSpotDTO;
using ScheduleDTOs = Database.DTOs.ScheduleDTO;
using SpotDTOs = Database.DTOs.MediaPlanDTO.MediaPlanTupleDTO.SpotDTO;
using SpotinstDTOs = Database.DTOs.SpotinstDTO;
using StationDTOs = Database.DTOs.MediaPlanDTO.MediaPlanTupleDTO.StationDTO;

namespace CampaignEditor.AutoFillV2
{
    /// <summary>
    /// Lógica de interacción para AutoFillV2Window.xaml
    /// </summary>
    public partial class AutoFillV2Window : Window
    {
        /// <summary>
        /// Builds an Autofill proposal one insertion at a time. Each pass picks a single candidate
        /// by walking interval, then date, group, channel, day part and spot. Each level is ordered
        /// either by percentage deficit or by rotation and usage counts. The loop ends when no
        /// candidate is left or none can be chosen. It also ends once the target is reached, or, in
        /// Maximum mode, once the proposed metric reaches the desired value. The picks are then
        /// refined. A stop request ends the work early and returns what was reached so far.
        /// Cancellation is not caught and propagates to the caller.
        /// </summary>
        private AutoFillV2Proposal BuildProposalIterative(
            AutoFillV2Stats currentStats,
            bool overwriteExisting,
            IProgress<(string title, string status)> progress = null,
            AutoFillV2Execution execution = null)
        {
            execution?.ThrowIfCancelled();
            ValidateTables();
            progress?.Report(("Searching for the optimal solution", "Preparing available positions and candidate terms."));

            var baseAssignments = BuildBaseAssignments(overwriteExisting);
            var groupMetric = GetTableMetric(2);
            var channelMetric = GetTableMetric(3);
            var dayPartMetric = GetTableMetric(4);
            var channelDayPartMetric = GetTableMetric(5);
            var intervalMetric = GetTableMetric(6);
            var dayMetric = GetTableMetric(7);
            // Terms without any candidate are dropped, so they count toward neither the capacity
            // maps nor the orders.
            var scopedGroups = _scopedTerms
                .Select(term => (Term: term, Candidates: BuildCandidatesForScopedTerm(term, overwriteExisting)))
                .Where(group => group.Candidates.Count > 0)
                .ToList();
            var allCandidates = scopedGroups.SelectMany(group => group.Candidates).ToList();
            var channelDateTargets = BuildChannelDateTargets(allCandidates, baseAssignments);

            progress?.Report(("Building initial solution", "Creating the first feasible Autofill proposal."));
            // Every metric starts from the same current stats. The map is only replaced if
            // refinement completes.
            var statsByMetric = Enum.GetValues(typeof(AutoFillV2MetricType)).Cast<AutoFillV2MetricType>().ToDictionary(metric => metric, metric => currentStats);
            var proposedAssignments = new List<AutoFillV2Assignment>(baseAssignments);
            var usedTermIds = baseAssignments.Select(assignment => assignment.ScopedTerm.Term.Xmptermid).ToHashSet();
            var ignorePricePerSecond = IsUniformDispersionMode();
            var ignorePriceApplied = ignorePricePerSecond;
            // ToDictionary throws on a duplicate key, so each table's row keys must be unique.
            var groupRowsByKey = _groupRows.ToDictionary(row => row.Key);
            var channelRowsByKey = _channelRows.ToDictionary(row => row.Key);
            var dateRowsByKey = _dayRows.ToDictionary(row => row.Key);
            var dayPartRowsByKey = _dayPartRows.ToDictionary(row => row.Key);
            // Channels without a group are collected under the empty string, so a null group key
            // still has a rotation list.
            var channelRowsByGroup = _channelRows.GroupBy(row => row.GroupKey ?? string.Empty).ToDictionary(group => group.Key, group => group.ToList());
            var channelDayPartRowsByChannel = _channelDayPartRows.ToDictionary(row => row.Key);
            var intervalRowsByKey = _intervalSpotRows.ToDictionary(row => row.Key);
            // Intervals are ordered by their earliest candidate date, which makes rotation follow
            // the calendar.
            var intervalBaseOrder = allCandidates
                .GroupBy(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode))
                .OrderBy(group => group.Min(candidate => candidate.ScopedTerm.Date))
                .Select(group => group.Key)
                .ToList();
            var datesByInterval = allCandidates
                .GroupBy(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode))
                .ToDictionary(
                    group => group.Key,
                    group => DistinctPreserveOrder(group.OrderBy(candidate => candidate.ScopedTerm.Date).Select(candidate => candidate.ScopedTerm.Date)));
            var groupOrder = DistinctPreserveOrder(_groupRows.Select(row => row.Key).Concat(allCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)));
            var groupRotation = channelRowsByGroup.ToDictionary(
                group => group.Key,
                group => DistinctPreserveOrder(group.Value.Select(row => row.Key)));
            var dayPartOrder = DistinctPreserveOrder(_dayPartRows.Select(row => row.Key).Concat(allCandidates.Select(candidate => candidate.ScopedTerm.DayPartKey)));
            // Spots are keyed by the first character of their code, both here and in the lookups
            // below. Two codes that share a first character fall into one key.
            var spotOrder = DistinctPreserveOrder(_scopeSpots.Select(spot => spot.spotcode[0]).Concat(allCandidates.Select(candidate => candidate.Spotcode))).ToList();
            var spotKeys = spotOrder.Select(spot => spot.ToString()).ToList();
            // Capacity counts the scoped terms per interval and per date that have at least one
            // candidate.
            var intervalCapacityByKey = scopedGroups.GroupBy(group => GetIntervalKey(group.Term.Date, _intervalMode)).ToDictionary(group => group.Key, group => group.Count());
            var dateCapacityByDate = scopedGroups.GroupBy(group => group.Term.Date).ToDictionary(group => group.Key, group => group.Count());
            var intervalCursor = 0;
            var intervalDateCursorByKey = intervalBaseOrder.ToDictionary(interval => interval, _ => 0);
            var groupCursor = 0;
            var groupChannelCursorByGroup = groupRotation.ToDictionary(kv => kv.Key, _ => 0);
            var spotCursorByInterval = intervalBaseOrder.ToDictionary(interval => interval, _ => 0);
            // Usage counters are seeded from the existing assignments. Without this, the first
            // rotations would favour options that are already filled.
            var scopedGroupSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.GroupKey)
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedChannelSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.ChannelKey)
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedGroupSelectionCountsByInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.GroupKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedChannelSelectionCountsByInterval = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode), assignment.ScopedTerm.ChannelKey))
                .ToDictionary(group => group.Key, group => group.Count());
            // Date keys use a fixed invariant format, so the same day maps to the same key under
            // any UI culture.
            var scopedGroupSelectionCountsByDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.GroupKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedChannelSelectionCountsByDate = baseAssignments
                .GroupBy(assignment => MakeMatrixKey(assignment.ScopedTerm.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), assignment.ScopedTerm.ChannelKey))
                .ToDictionary(group => group.Key, group => group.Count());
            var scopedDayPartSelectionCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.DayPartKey)
                .ToDictionary(group => group.Key, group => group.Count());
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
            // Every program starts with factor 1. Each existing placement in a program multiplies
            // its factor by the dispersion factor, so with a factor of 0.5 a program that already
            // holds two placements ends at 0.25.
            var programDispersity = allCandidates.Select(candidate => candidate.ScopedTerm.Tuple.MediaPlan.xmpid).Distinct().ToDictionary(xmpid => xmpid, _ => 1m);
            foreach (var assignment in baseAssignments)
            {
                var existingXmpid = assignment.ScopedTerm.Tuple.MediaPlan.xmpid;
                programDispersity[existingXmpid] = programDispersity.GetValueOrDefault(existingXmpid, 1m) * GetDispersionFactor();
            }
            var intervalAssignmentCounts = baseAssignments
                .GroupBy(assignment => GetIntervalKey(assignment.ScopedTerm.Date, _intervalMode))
                .ToDictionary(group => group.Key, group => group.Count());
            var dateAssignmentCounts = baseAssignments
                .GroupBy(assignment => assignment.ScopedTerm.Date)
                .ToDictionary(group => group.Key, group => group.Count());
            var lowConfidenceAssignmentsPerWeek = baseAssignments
                .Where(assignment => HasLowAmrConfidence(assignment.ScopedTerm))
                .GroupBy(assignment => GetProgramWeekKey(assignment.ScopedTerm))
                .ToDictionary(group => group.Key, group => group.Count());
            var lowConfidenceWeeklyCapRelaxed = false;
            var maximumPercentageCapsRelaxed = false;
            // These caches live for this call only, so results from a previous proposal are never
            // reused.
            var candidateBundleCache = new Dictionary<AutoFillV2Candidate, List<AutoFillV2Assignment>>();
            var hardZeroCache = new Dictionary<AutoFillV2Candidate, bool>();
            var allocationKeyCache = new Dictionary<AutoFillV2Candidate, string>();
            // Orders options so that those still short of their percentage target (deficit above
            // zero) come first, largest shortfall first. The rest follow, least used on this date,
            // then in this interval, then overall. Options at or over target are then ordered by
            // how far over they are, and base order breaks any remaining tie. Example: deficits
            // A=3, B=1, C=-2, D=0 with equal usage give A, B, D, C.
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
                // Options known to the base order keep that order. Options missing from it are
                // appended in the order they appear, so an option without a configured row is
                // still eligible.
                var ordered = DistinctPreserveOrder(baseOrder.Where(availableOptions.Contains));
                ordered.AddRange(DistinctPreserveOrder(availableOptions.Where(option => !ordered.Contains(option))));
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

            // Used when no percentage target applies at this level. The list is rotated by the
            // cursor and then sorted by usage on date, interval and overall. The rotated position
            // is the last tiebreak, so options with equal usage take turns across passes.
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
                var rotated = RotateListIterative(DistinctPreserveOrder(baseOrder.Where(availableOptions.Contains)).Concat(DistinctPreserveOrder(availableOptions.Where(option => !baseOrder.Contains(option)))).ToList(), cursor);

                return rotated
                    .OrderBy(option => GetUsageCount(dateUsageCounts, dateKey, option))
                    .ThenBy(option => GetUsageCount(intervalUsageCounts, intervalKey, option))
                    .ThenBy(option => globalUsageCounts.GetValueOrDefault(option))
                    .ThenBy(option => rotated.IndexOf(option))
                    .ToList();
            }

            // The scheduler reorders or trims the filtered candidates against the per-channel
            // daily targets before the hierarchical walk sees them.
            Func<List<AutoFillV2Candidate>, List<AutoFillV2Candidate>> insertionScheduler = CreateDailyInsertionScheduler(statsByMetric[dayMetric], channelDateTargets, BuildAssignmentsForCandidate);

            try
            {
                do
                {
                    execution?.Checkpoint();
                    if (ReachesTarget())
                    {
                        break;
                    }

                    RefreshAllocationTargets();

                    // A candidate must pass every hard filter in the same pass. Filtering is
                    // repeated on each pass because each insertion changes capacities and
                    // counters.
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
                    // maximum-percentage caps, since they have not been relaxed yet. Later passes
                    // filter strictly again, because this branch cannot run a second time.
                    if (remainingCandidates.Count == 0
                        && !lowConfidenceWeeklyCapRelaxed
                        && WouldExceedLowAmrWeeklyCap(low: false))
                    {
                        var relaxedCandidates = allCandidates.Where(candidate =>
                                !IsInsufficientRemainingTime(candidate)
                                && !IsBelowMinimumDispersity(candidate)
                                && !WouldExceedMediaPlanCapacity(candidate)
                                && !ViolatesHardConstraints(
                                    candidate,
                                    ignoreLowConfidenceWeeklyCap: true,
                                    ignoreMaximumPercentageCaps: !maximumPercentageCapsRelaxed,
                                    recordLowConfidenceWeeklyReason: HasMinAvgCost() || HasMaxAvgCost(),
                                    recordMaximumPercentageReason: !HasMinAvgEffmedia() && !HasMinAvgCost()))
                            .ToList();

                        if (relaxedCandidates.Count > 0)
                        {
                            lowConfidenceWeeklyCapRelaxed = true;
                            remainingCandidates = relaxedCandidates;
                        }
                    }
                    // Second relaxation step, also at most once per call. It drops only the
                    // maximum-percentage caps. It does nothing if the first step already set that
                    // flag, or if the first step found candidates.
                    if (remainingCandidates.Count == 0 && !maximumPercentageCapsRelaxed && WouldExceedLowAmrWeeklyCap(low: false))
                    {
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
                            maximumPercentageCapsRelaxed = true;
                            remainingCandidates = relaxedCandidates;
                        }
                    }
                    if (remainingCandidates.Count == 0) break;
                    remainingCandidates = insertionScheduler(remainingCandidates);
                    // Interval order comes from interval spot percentages when they are on,
                    // otherwise from day percentages. Next comes deficit weighting in
                    // uniform-dispersion mode, otherwise plain rotation from the interval cursor,
                    // limited to intervals that still have candidates.
                    var intervalOrder = !_useIntervalSpotPercentages
                        ? _useDayPercentages
                            ? BuildDayPercentageOrder(remainingCandidates)
                            : ignorePriceApplied
                                ? BuildDeficitWeightedOrder(remainingCandidates)
                            : RotateListIterative(intervalBaseOrder.Where(intervalKey => remainingCandidates.Any(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode) == intervalKey)).ToList(), intervalCursor)
                        : BuildDeficitOrder(remainingCandidates.Select(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode)), intervalBaseOrder, GetIntervalAllocationCost);
                    AutoFillV2Candidate chosen = null;
                    string chosenIntervalKey = null;
                    DateOnly chosenDate = default;
                    string chosenGroupKey = null;
                    string chosenChannelKey = null;
                    string chosenDayPartKey = null;
                    char chosenSpotcode = '\0';
                    foreach (var intervalKey in intervalOrder)
                    {
                        var intervalCandidates = remainingCandidates.Where(candidate => GetIntervalKey(candidate.ScopedTerm.Date, _intervalMode) == intervalKey).ToList();
                        if (intervalCandidates.Count == 0) continue;

                        // Only dates that still have a candidate in this interval are offered,
                        // kept in calendar order.
                        var availableDates = datesByInterval.GetValueOrDefault(intervalKey, new List<DateOnly>()).Where(date => intervalCandidates.Any(candidate => candidate.ScopedTerm.Date == date)).ToList();
                        var dateOrder = _useDayPercentages
                            ? BuildDeficitOrder(availableDates, datesByInterval.GetValueOrDefault(intervalKey, new List<DateOnly>()), GetDayAllocationCost)
                            : ignorePriceApplied
                                ? BuildDateUsageOrder(intervalKey, intervalCandidates)
                            : RotateListIterative(availableDates, intervalDateCursorByKey.GetValueOrDefault(intervalKey));
                        foreach (var date in dateOrder)
                        {
                            var dateCandidates = intervalCandidates.Where(candidate => candidate.ScopedTerm.Date == date).ToList();
                            if (dateCandidates.Count == 0) continue;

                            var groupOrderForDate = _useGroupPercentages
                                ? BuildScopedDeficitOrder(DistinctPreserveOrder(dateCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)), groupOrder, GetGroupAllocationCost, scopedGroupSelectionCounts, scopedGroupSelectionCountsByInterval, scopedGroupSelectionCountsByDate, intervalKey, date)
                                : _useChannelPercentages
                                    ? BuildScopedDeficitOrder(DistinctPreserveOrder(dateCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)), groupOrder, GetChannelAllocationCost, scopedGroupSelectionCounts, scopedGroupSelectionCountsByInterval, scopedGroupSelectionCountsByDate, intervalKey, date)
                                : BuildScopedUsageOrder(DistinctPreserveOrder(dateCandidates.Select(candidate => candidate.ScopedTerm.GroupKey)), groupOrder, scopedGroupSelectionCounts, scopedGroupSelectionCountsByInterval, scopedGroupSelectionCountsByDate, intervalKey, date, groupCursor);
                            foreach (var groupKey in groupOrderForDate)
                            {
                                var groupCandidates = dateCandidates.Where(candidate => candidate.ScopedTerm.GroupKey == groupKey).ToList();
                                if (groupCandidates.Count == 0) continue;

                                var channelOrder = _useChannelPercentages
                                    ? BuildScopedDeficitOrder(DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey)), groupRotation.GetValueOrDefault(groupKey, DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey))), GetChannelAssignmentUsageCost, scopedChannelSelectionCounts, scopedChannelSelectionCountsByInterval, scopedChannelSelectionCountsByDate, intervalKey, date)
                                    : BuildScopedUsageOrder(DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey)), groupRotation.GetValueOrDefault(groupKey, DistinctPreserveOrder(groupCandidates.Select(candidate => candidate.ScopedTerm.ChannelKey))), scopedChannelSelectionCounts, scopedChannelSelectionCountsByInterval, scopedChannelSelectionCountsByDate, intervalKey, date, groupChannelCursorByGroup.GetValueOrDefault(groupKey));
                                foreach (var channelKey in channelOrder)
                                {
                                    var channelCandidates = groupCandidates.Where(candidate => candidate.ScopedTerm.ChannelKey == channelKey).ToList();
                                    if (channelCandidates.Count == 0) continue;

                                    // Per-channel day-part targets apply only to channels that
                                    // have a row in that table. Other channels fall back to the
                                    // standalone day-part targets, if those are on.
                                    var useChannelDayPartPercentages = _useChannelDayPartPercentages && channelDayPartRowsByChannel.ContainsKey(channelKey);
                                    var useStandaloneDayPartPercentages = !useChannelDayPartPercentages && _useDayPartPercentages;
                                    var dateChannelKey = MakeMatrixKey(MakeDateDispersionKey(date), channelKey);
                                    var intervalChannelKey = MakeMatrixKey(intervalKey, channelKey);

                                    // Without any day-part target, the spot is chosen directly
                                    // inside the channel and the candidate's own day part is
                                    // recorded.
                                    if (!useChannelDayPartPercentages && !useStandaloneDayPartPercentages)
                                    {
                                        var spotcodes = DistinctPreserveOrder(channelCandidates.Select(candidate => candidate.Spotcode.ToString()));
                                        var orderedSpotcodes = !_useIntervalSpotPercentages
                                            ? BuildDeficitWeightedUsageOrder(
                                                spotcodes,
                                                spotKeys,
                                                scopedSpotSelectionCountsByChannelDate,
                                                dateChannelKey,
                                                scopedSpotSelectionCountsByChannelInterval,
                                                intervalChannelKey,
                                                scopedSpotSelectionCounts,
                                                spotCursorByInterval.GetValueOrDefault(intervalKey),
                                                null)
                                            : BuildSpecificRequirementOrder(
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
                                            // Cheapest candidate by the channel metric wins. A
                                            // missing price per second sorts last, and term index
                                            // keeps the choice stable.
                                            var orderedSpotCandidates = spotCandidate
                                                .OrderBy(candidate => GetMetricAssignmentCost(channelMetric, candidate))
                                                .ThenBy(candidate => candidate.Term.PricePerSecond ?? decimal.MaxValue)
                                                .ThenBy(candidate => candidate.ScopedTerm.TermIndex)
                                                .ToList();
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

                                        if (chosen is not null) break;
                                        // Skips the day-part walk for this channel, since no
                                        // day-part target applies.
                                        continue;
                                    }

                                    var dayPartKeys = DistinctPreserveOrder(channelCandidates.Select(candidate => candidate.ScopedTerm.DayPartKey));
                                    var orderedDayParts = useChannelDayPartPercentages
                                        ? BuildSpecificRequirementOrder(
                                            dayPartKeys,
                                            dayPartOrder,
                                            option => GetChannelDayPartCost(channelKey, option),
                                            scopedDayPartSelectionCountsByChannelDate,
                                            dateChannelKey,
                                            scopedDayPartSelectionCountsByChannelInterval,
                                            intervalChannelKey,
                                            scopedDayPartSelectionCounts,
                                            _useDayPartPercentages ? new Func<string, decimal>(GetDayPartAllocationCost) : null)
                                        : BuildSpecificRequirementOrder(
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

                                        // Spot usage in this branch is counted per day part, so
                                        // spot rotation happens within each day-part cell.
                                        var dayPartChannelKey = MakeMatrixKey(dateChannelKey, dayPartKey);

                                        var intervalDayPartKey = MakeMatrixKey(intervalChannelKey, dayPartKey);

                                        var spotOrderForCell = DistinctPreserveOrder(dayPartCandidates.Select(candidate => candidate.Spotcode.ToString()));

                                        var orderedScopedSpots = !_useIntervalSpotPercentages
                                            ? BuildDeficitWeightedUsageOrder(
                                                spotOrderForCell,
                                                spotKeys,
                                                scopedSpotSelectionCountsByChannelDateDayPart,
                                                dayPartChannelKey,
                                                scopedSpotSelectionCountsByChannelIntervalDayPart,
                                                intervalDayPartKey,
                                                scopedSpotSelectionCounts,
                                                spotCursorByInterval.GetValueOrDefault(intervalKey),
                                                null)
                                            : BuildSpecificRequirementOrder(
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
                                            var orderedSpotCandidates = spotCandidate
                                                .OrderBy(candidate => GetMetricAssignmentCost(channelMetric, candidate))
                                                .ThenBy(candidate => candidate.Term.PricePerSecond ?? decimal.MaxValue)
                                                .ThenBy(candidate => candidate.ScopedTerm.TermIndex)
                                                .ToList();
                                            if (orderedSpotCandidates.Count == 0) continue;

                                            chosen = orderedSpotCandidates.First();
                                            chosenIntervalKey = intervalKey;
                                            chosenDate = date;
                                            chosenGroupKey = groupKey;
                                            chosenChannelKey = channelKey;
                                            chosenDayPartKey = dayPartKey;
                                            chosenSpotcode = spotcode;
                                            break;
                                        }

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
                    // No complete choice means nothing can be placed this pass, and the loop ends.
                    if (chosen is null || chosenIntervalKey is null || chosenGroupKey is null || chosenChannelKey is null || chosenDayPartKey is null)
                    {
                        break;
                    }

                    // With dispersion level 0, or with any percentage target enabled, the pick
                    // from the walk above is only a preference. Candidates are reduced to one per
                    // proposal slot, and the one with the lowest quality-aware dispersion cost
                    // wins. The walk's own pick wins ties at equal cost, then the lowest term id,
                    // then the spot code. All chosen keys are re-read from the winner so the
                    // cursors below advance on the row actually inserted.
                    if (_dispersionLevel == 0 || HasEnabledPercentageTargets())
                    {
                        var preferred = chosen;
                        var costs = remainingCandidates.ToDictionary(candidate => candidate, GetDispersionCost);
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
                        var flexibleCandidates = tiedCandidates
                            .OrderBy(candidate => GetQualityAwareDispersionCost(candidate))
                            .ThenBy(candidate => candidate == preferred ? 0 : 1)
                            .ThenBy(candidate => candidate.ScopedTerm.Term.Xmptermid)
                            .ThenBy(candidate => candidate.Spotcode)
                            .ToList();

                        chosen = flexibleCandidates.First();
                        chosenIntervalKey = GetIntervalKey(chosen.ScopedTerm.Date, _intervalMode);
                        chosenDate = chosen.ScopedTerm.Date;
                        chosenGroupKey = chosen.ScopedTerm.GroupKey;
                        chosenChannelKey = chosen.ScopedTerm.ChannelKey;
                        chosenDayPartKey = chosen.ScopedTerm.DayPartKey;
                        chosenSpotcode = chosen.Spotcode;
                    }

                    AddAssignmentFromCandidate(chosen);
                    // Progress is reported every 25 new assignments. The message counts distinct
                    // term ids, because one candidate can add several assignments.
                    if ((proposedAssignments.Count - baseAssignments.Count) % 25 == 0)
                    {
                        progress?.Report(("Building proposal", $"{proposedAssignments.Except(baseAssignments).Select(assignment => assignment.ScopedTerm.Term.Xmptermid).Distinct().Count()} Autofill insertions added."));
                    }
                    // Each cursor moves past the element just used, so the next pass starts the
                    // rotation after it.
                    intervalCursor = GetNextCursorIterative(intervalBaseOrder, chosenIntervalKey);
                    intervalDateCursorByKey[chosenIntervalKey] = GetNextCursorIterative(datesByInterval.GetValueOrDefault(chosenIntervalKey, new List<DateOnly>()), chosenDate);
                    groupCursor = GetNextCursorIterative(groupOrder, chosenGroupKey);
                    groupChannelCursorByGroup[chosenGroupKey] = GetNextCursorIterative(groupRotation.GetValueOrDefault(chosenGroupKey, new List<string>()), chosenChannelKey);
                    spotCursorByInterval[chosenIntervalKey] = GetNextCursorIterative(spotOrder, chosenSpotcode);
                }
                while (_goalDirection != AutoFillV2ConstraintDirection.Maximum || !(GetProposedMetricValue() >= _desiredValue));

                execution?.Checkpoint();
                // Refinement gets the ids of the existing terms so it can tell pre-existing
                // placements from new ones. It only runs when the loop ends without a stop
                // request. If a stop arrives during the loop, the unrefined assignments are
                // returned and every metric keeps the initial stats.
                var refineResult = RefineIterativeAssignments(proposedAssignments, baseAssignments.Select(assignment => assignment.ScopedTerm.Term.Xmptermid).ToHashSet(), allCandidates, progress, execution);
                proposedAssignments = refineResult.Item1;
                statsByMetric = refineResult.Item2;
            }
            catch (AutoFillV2StopRequestedException)
            {
                // The visible result is the state reached at the last confirmed checkpoint.
            }

            // Cancellation is checked again here so a cancelled run never returns a proposal, even
            // after a stop.
            execution?.ThrowIfCancelled();
            // One operation per new term, taken from that term's first new assignment. Assignments
            // that already existed are excluded.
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
            return new AutoFillV2Proposal
            {
                Operations = operations,
                TargetTupleIds = _selectedTuples.Select(tuple => tuple.MediaPlan.xmpid).ToHashSet(),
                ScopedTermIds = _scopedTerms.Select(term => term.Term.Xmptermid).ToHashSet(),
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
