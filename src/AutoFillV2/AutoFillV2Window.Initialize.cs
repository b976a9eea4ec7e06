/*
 * Builds the auto-fill window's working scope from forecast data, then derives statistics and
 * percentage tables from it. Initialize stores its inputs and refills the filter sets, channels,
 * tuples and spots. It restores a saved draft if one exists for the scope key, then runs
 * BuildScopedTerms, BuildStaticLists, table-metric sync and ResetTargetsFromCurrentMetric in that
 * order, each reading what the one before filled. Scoped terms are the shared state: each carries
 * per-spot metric bags, and the assignment builders turn existing or proposed spots on them into
 * lists that CalculateStats summarizes. The row initializers seed group, channel and day-part
 * tables from current stats, falling back to an even split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window : Window
    {
        /// <summary>
        /// Reads the campaign goal for the metric from the forecast Goals. Any metric other than
        /// Budget and Insertations, Grp included, reads grp. Before Initialize has stored forecast
        /// data it returns 0.
        /// </summary>
        private decimal GetGoalValueForMetric(AutoFillV2MetricType metricType)
        {
            if (_forecastData == null)
                return 0m;

            return metricType switch
            {
                AutoFillV2MetricType.Budget => _forecastData.Goals.budget,
                AutoFillV2MetricType.Insertations => _forecastData.Goals.ins,
                _ => _forecastData.Goals.grp
            };
        }

        /// <summary>
        /// Only the metric currently selected in the window uses the user's desired value; every
        /// other metric falls back to its campaign goal. For example, with _metricType Budget and
        /// _desiredValue 5000, Budget yields 5000 while Grp yields Goals.grp.
        /// </summary>
        private decimal GetEffectiveTargetValueForMetric(AutoFillV2MetricType metricType)
        {
            return metricType == _metricType ? _desiredValue : GetGoalValueForMetric(metricType);
        }

        /// <summary>
        /// Must run before the rest of the window is used, since the other methods read the fields
        /// set here. A null or empty selectedTermIndices or visibleDays means no filtering, because
        /// BuildScopedTerms applies those sets only when they are non-empty.
        /// </summary>
        public void Initialize(
            MediaPlanForecastData forecastData,
            IEnumerable<MediaPlanTuple> mediaPlanTuples,
            IEnumerable<ChannelDTO> selectedChannels,
            MediaPlanConverter mpConverter,
            IEnumerable<int>? selectedTermIndices = null,
            IEnumerable<DayOfWeek>? visibleDays = null,
            bool forceIgnoreZeroMajorityPrograms = false,
            bool forceIgnoreNoDataPrograms = false,
            bool forceIgnoreNotEmittingPrograms = false)
        {
            _forecastData = forecastData;
            _mpConverter = mpConverter;
            _forceIgnoreZeroMajorityPrograms = forceIgnoreZeroMajorityPrograms;
            _forceIgnoreNoDataPrograms = forceIgnoreNoDataPrograms;
            _forceIgnoreNotEmittingPrograms = forceIgnoreNotEmittingPrograms;
            // A force flag can only switch an ignore option on. A false force flag leaves the
            // current option value as it was.
            if (_forceIgnoreZeroMajorityPrograms)
                _ignoreZeroMajorityPrograms = true;
            if (_forceIgnoreNoDataPrograms)
                _ignoreNoDataPrograms = true;
            if (_forceIgnoreNotEmittingPrograms)
                _ignoreNotEmittingPrograms = true;
            _selectedTermIndices.Clear();
            if (selectedTermIndices != null)
            {
                // Duplicates and negative indices are dropped. If every given index is negative,
                // the set stays empty and no term is filtered out by index.
                foreach (int index in selectedTermIndices.Distinct().Where(index => index >= 0))
                {
                    _selectedTermIndices.Add(index);
                }
            }

            _visibleDaysFilter.Clear();
            if (visibleDays != null)
            {
                foreach (DayOfWeek day in visibleDays.Distinct())
                {
                    _visibleDaysFilter.Add(day);
                }
            }

            _selectedChannels.Clear();
            // Channels are deduplicated by chid and ordered by trimmed name.
            _selectedChannels.AddRange(
                selectedChannels
                    .DistinctBy(channel => channel.chid)
                    .OrderBy(channel => channel.chname.Trim()));

            HashSet<int> selectedChannelIds = _selectedChannels.Select(channel => channel.chid).ToHashSet();
            _selectedTuples.Clear();
            // Null tuples and tuples without a media plan are skipped, and only plans on a
            // selected channel are kept.
            _selectedTuples.AddRange(
                mediaPlanTuples
                    .Where(tuple => tuple?.MediaPlan != null && selectedChannelIds.Contains(tuple.MediaPlan.chid))
                    .ToList());

            _scopeSpots.Clear();
            // Spots are taken in spotcode order, which fixes the order in which metric bags are
            // built for every term.
            _scopeSpots.AddRange(forecastData.Spots.OrderBy(spot => spot.spotcode));

            // Tables 2 to 7 start unedited. Tables 2, 3 and 4 are the ones whose metrics the
            // group, channel and day-part row initializers read below.
            foreach (int tableNumber in new[] { 2, 3, 4, 5, 6, 7 })
            {
                _tableEditedStates[tableNumber] = false;
            }

            // Held false while the whole state is rebuilt and set true only after RefreshUi at the
            // end.
            _draftReady = false;
            _draftScopeKey = BuildDraftScopeKey();
            // Draft options are restored before BuildScopedTerms, so anything they set is in place
            // when terms are filtered.
            Drafts.TryGetValue(_draftScopeKey, out AutofillDraft? existingDraft);
            if (existingDraft != null)
            {
                RestoreDraftOptions(existingDraft);
            }

            BuildScopedTerms();
            BuildStaticLists();
            SyncTableMetricsFromGoalMetric();
            if (existingDraft != null)
            {
                // Draft table metrics overwrite the ones just synced from the goal metric, before
                // any rows are built from them.
                CopyDraftDictionary(existingDraft.Metrics, _tableMetrics);
            }
            // This resets _desiredValue to the goal and rebuilds all rows. That is why the draft
            // goal and draft rows are applied only after it; done earlier, they would be
            // overwritten.
            ResetTargetsFromCurrentMetric();
            if (existingDraft != null)
            {
                _desiredValue = existingDraft.Goal.Item3;
                RestoreDraftRows(existingDraft);
            }
            UpdateScopeText();
            RefreshUi();
            _draftReady = true;
        }

        /// <summary>
        /// Flattens the selected tuples into one scoped term per kept term. A term is kept only if
        /// its plan passes the advanced filters, its index and weekday pass the filters, and it is
        /// non-null. Without forecast data or a converter the list is left empty.
        /// </summary>
        private void BuildScopedTerms()
        {
            _scopedTerms.Clear();

            if (_forecastData == null || _mpConverter == null)
                return;

            // Taken once so every term is compared against the same day. Only terms dated strictly
            // after today are editable, so today's and past terms are read-only.
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);

            foreach (MediaPlanTuple tuple in _selectedTuples)
            {
                MediaPlan mediaPlan = tuple.MediaPlan;
                if (ShouldExcludeProgramFromAdvancedFilters(mediaPlan))
                    continue;
                ChannelGroupDTO channelGroup = _forecastData.GetChannelGroup(_forecastData.ChidChannelDict[mediaPlan.chid]);
                ChannelDTO channel = _forecastData.ChidChannelDict[mediaPlan.chid];
                // A plan without a day part is grouped under the forecast's EmptyDayPart.
                DayPartDTO dayPart = mediaPlan.DayPart ?? _forecastData.EmptyDayPart;

                for (int termIndex = 0; termIndex < tuple.Terms.Length; termIndex++)
                {
                    if (_selectedTermIndices.Count > 0 && !_selectedTermIndices.Contains(termIndex))
                        continue;
                    MediaPlanTerm? term = tuple.Terms[termIndex];
                    if (term == null)
                        continue;
                    if (_visibleDaysFilter.Count > 0 && !_visibleDaysFilter.Contains(term.Date.DayOfWeek))
                        continue;

                    // One metric bag per spot, keyed by the spotcode's first character. Two spots
                    // sharing a first character map to one key, and the later one in spotcode
                    // order wins. Insertations is 1 so that summing bags counts spots, and GRP is
                    // the plan's unrounded Amrp1.
                    Dictionary<char, AutoFillV2MetricBag> metrics = new Dictionary<char, AutoFillV2MetricBag>();
                    foreach (SpotDTO spot in _scopeSpots)
                    {
                        decimal price;
                        try
                        {
                            // A failing price calculation yields a zero budget for that spot
                            // instead of aborting the whole scope build.
                            price = _mpConverter.CalculateTermSpotPrice(mediaPlan, term, spot);
                        }
                        catch
                        {
                            price = 0m;
                        }

                        metrics[spot.spotcode[0]] = new AutoFillV2MetricBag
                        {
                            Budget = price,
                            Grp = mediaPlan.Amrp1,
                            Insertations = 1m
                        };
                    }

                    // Ids are stored as invariant-culture strings so they work as dictionary keys
                    // across the stats and row tables. Amrp1 here is rounded to 4 places, unlike
                    // the GRP in the metric bags.
                    _scopedTerms.Add(new AutoFillV2ScopedTerm
                    {
                        Tuple = tuple,
                        Term = term,
                        GroupKey = channelGroup.chgrid.ToString(CultureInfo.InvariantCulture),
                        GroupName = channelGroup.chgrname.Trim(),
                        ChannelKey = channel.chid.ToString(CultureInfo.InvariantCulture),
                        ChannelName = channel.chname.Trim(),
                        DayPartKey = dayPart.dpid.ToString(CultureInfo.InvariantCulture),
                        DayPartName = string.IsNullOrWhiteSpace(dayPart.name) ? "No day part" : dayPart.name.Trim(),
                        Date = term.Date,
                        TermIndex = termIndex,
                        IsEditable = term.Date > today,
                        PricePerSecond = mediaPlan.PricePerSecond,
                        Amrp1 = decimal.Round(mediaPlan.Amrp1, 4),
                        AmrConfidence = mediaPlan.AmrConfidence,
                        SpotMetrics = metrics
                    });
                }
            }
        }

        /// <summary>
        /// Builds one DayPartDTO per distinct day-part key found among the scoped terms, ordered by
        /// name. The key is parsed back from its invariant string, and every item gets all seven
        /// days and the campaign's tv value. With no scoped terms the list ends up empty.
        /// </summary>
        private void BuildStaticLists()
        {
            _scopeDayParts.Clear();
            foreach (var group in _scopedTerms
                .Select(term => new { term.DayPartKey, term.DayPartName })
                .DistinctBy(item => item.DayPartKey)
                .OrderBy(item => item.DayPartName))
            {
                _scopeDayParts.Add(new DayPartDTO(
                    int.Parse(group.DayPartKey, CultureInfo.InvariantCulture),
                    0,
                    group.DayPartName,
                    "1234567",
                    _forecastData!.Campaign.tv));
            }
        }

        /// <summary>
        /// Recomputes current stats, and proposed stats when a proposal is accepted, then rebuilds
        /// every row table. Group rows must come before channel rows, because InitializeChannelRows
        /// walks _groupRows. Accept is enabled only when the proposal has operations or overwrites
        /// existing spots.
        /// </summary>
        private void ResetTargetsFromCurrentMetric()
        {
            if (_forecastData == null)
                return;

            _desiredValue = GetGoalValueForMetric(_metricType);
            _currentStats = BuildCurrentStats();
            _proposedStats = AcceptedProposal == null
                ? new AutoFillV2Stats()
                : BuildProposedStats(_metricType);
            InitializeGroupRows();
            InitializeChannelRows();
            InitializeDayRows();
            InitializeDayPartRows();
            InitializeChannelDayPartRows();
            InitializeIntervalSpotRows();
            MarkProposalDirty();
            btnAccept.IsEnabled = AcceptedProposal != null && (AcceptedProposal.Operations.Count > 0 || AcceptedProposal.OverwriteExisting);
        }

        /// <summary>
        /// Keeps the scope and all rows and only recomputes stats and the UI. Unlike
        /// ResetTargetsFromCurrentMetric, it leaves _proposedStats untouched when no proposal is
        /// accepted.
        /// </summary>
        private void ResetProposalState()
        {
            MarkProposalDirty();
            _currentStats = BuildCurrentStats();
            if (AcceptedProposal != null)
                _proposedStats = BuildProposedStats(_metricType);
            btnAccept.IsEnabled = AcceptedProposal != null && (AcceptedProposal.Operations.Count > 0 || AcceptedProposal.OverwriteExisting);
            UpdateScopeText();
            RefreshUi();
        }

        /// <summary>
        /// Rebuilds the scoped terms and day-part list after an advanced filter changes, then
        /// recomputes stats without rebuilding any row table.
        /// </summary>
        private void RebuildScopedTermsForAdvancedFilters()
        {
            BuildScopedTerms();
            BuildStaticLists();
            MarkProposalDirty();
            _currentStats = BuildCurrentStats();
            if (AcceptedProposal != null)
                _proposedStats = BuildProposedStats(_metricType);
            btnAccept.IsEnabled = AcceptedProposal != null && (AcceptedProposal.Operations.Count > 0 || AcceptedProposal.OverwriteExisting);
            UpdateScopeText();
            RefreshUi();
        }

        /// <summary>
        /// Each AmrConfidence code 1, 2 and 3 is excluded only while its own ignore flag is on. The
        /// AMR threshold uses strict less-than, so with a threshold of 0.5 a plan whose Amrp1 is
        /// exactly 0.5 is kept.
        /// </summary>
        private bool ShouldExcludeProgramFromAdvancedFilters(MediaPlan mediaPlan)
        {
            if (_ignoreZeroMajorityPrograms && mediaPlan.AmrConfidence == 1)
                return true;

            if (_ignoreNoDataPrograms && mediaPlan.AmrConfidence == 2)
                return true;

            if (_ignoreNotEmittingPrograms && mediaPlan.AmrConfidence == 3)
                return true;

            if (_ignoreAmrBelowEnabled && mediaPlan.Amrp1 < _ignoreAmrBelowValue)
                return true;

            return false;
        }

        /// <summary>
        /// Treats the same three confidence codes used by the advanced filters as low confidence.
        /// This decides which linked terms BuildLinkedAssignmentBundle may pick.
        /// </summary>
        private static bool HasLowAmrConfidence(AutoFillV2ScopedTerm scopedTerm)
        {
            return scopedTerm.AmrConfidence == 1 || scopedTerm.AmrConfidence == 2 || scopedTerm.AmrConfidence == 3;
        }

        /// <summary>
        /// Example: plan 42 in ISO week 7 of 2024 gives "42:2024-W07". Weeks from different years
        /// stay apart because the ISO year is part of the key, and a week that crosses New Year
        /// keeps one key.
        /// </summary>
        private static string GetProgramWeekKey(AutoFillV2ScopedTerm scopedTerm)
        {
            return $"{scopedTerm.Tuple.MediaPlan.xmpid}:{ISOWeek.GetYear(scopedTerm.Date.ToDateTime(TimeOnly.MinValue)):D4}-W{TimeFormat.GetWeekOfYear(scopedTerm.Date):D2}";
        }

        /// <summary>
        /// Yields one assignment per existing spotcode on each scoped term. A spotcode with no
        /// metric bag on that term, for example one whose first character matches no scope spot, is
        /// skipped.
        /// </summary>
        private List<AutoFillV2Assignment> BuildCurrentAssignments()
        {
            var assignments = new List<AutoFillV2Assignment>();
            foreach (AutoFillV2ScopedTerm scopedTerm in _scopedTerms)
            {
                foreach (char spotcode in scopedTerm.ExistingSpotcodes)
                {
                    if (!scopedTerm.SpotMetrics.TryGetValue(spotcode, out AutoFillV2MetricBag? metrics))
                        continue;

                    assignments.Add(new AutoFillV2Assignment
                    {
                        ScopedTerm = scopedTerm,
                        Spotcode = spotcode,
                        Metrics = metrics
                    });
                }
            }

            return assignments;
        }

        /// <summary>
        /// With overwriteExisting, the existing spots on editable terms are left out, so only
        /// read-only terms form the base. Without it, the result matches BuildCurrentAssignments.
        /// </summary>
        private List<AutoFillV2Assignment> BuildBaseAssignments(bool overwriteExisting)
        {
            var assignments = new List<AutoFillV2Assignment>();
            foreach (AutoFillV2ScopedTerm scopedTerm in _scopedTerms.Where(term => !(overwriteExisting && term.IsEditable)))
            {
                foreach (char spotcode in scopedTerm.ExistingSpotcodes)
                {
                    if (!scopedTerm.SpotMetrics.TryGetValue(spotcode, out AutoFillV2MetricBag? metrics))
                        continue;

                    assignments.Add(new AutoFillV2Assignment
                    {
                        ScopedTerm = scopedTerm,
                        Spotcode = spotcode,
                        Metrics = metrics
                    });
                }
            }

            return assignments;
        }

        /// <summary>
        /// Returns null when the term has no metric bag for the spotcode, so callers drop that
        /// spot.
        /// </summary>
        private AutoFillV2Assignment? CreateAssignmentForScopedTerm(AutoFillV2ScopedTerm scopedTerm, char spotcode)
        {
            if (!scopedTerm.SpotMetrics.TryGetValue(spotcode, out AutoFillV2MetricBag? metrics))
                return null;

            return new AutoFillV2Assignment
            {
                ScopedTerm = scopedTerm,
                Spotcode = spotcode,
                Metrics = metrics
            };
        }

        /// <summary>
        /// Always starts with the given term, added whatever its confidence or editability. If its
        /// channel is linked, it adds at most one term per linked channel with the same date and
        /// term index. seenTermIds, keyed by Xmptermid, keeps any term from being added twice.
        /// </summary>
        private List<AutoFillV2Assignment> BuildLinkedAssignmentBundle(AutoFillV2ScopedTerm scopedTerm, char spotcode, bool overwriteExisting)
        {
            var assignments = new List<AutoFillV2Assignment>();
            var seenTermIds = new HashSet<int>();

            void AddAssignment(AutoFillV2ScopedTerm currentScopedTerm)
            {
                if (!seenTermIds.Add(currentScopedTerm.Term.Xmptermid))
                    return;

                AutoFillV2Assignment? assignment = CreateAssignmentForScopedTerm(currentScopedTerm, spotcode);
                if (assignment != null)
                    assignments.Add(assignment);
            }

            AddAssignment(scopedTerm);
            if (_forecastData == null || !_forecastData.IsChannelLinked(scopedTerm.Tuple.MediaPlan.chid))
                return assignments;

            foreach (int linkedChid in _forecastData.GetLinkedChids(scopedTerm.Tuple.MediaPlan.chid))
            {
                // The linked term must have low confidence and, when overwriting, be editable.
                // Among candidates, MinBy picks the lowest code, so codes 3 and 1 give the one
                // with 1. When there are no candidates, MinBy returns null and nothing is added.
                AutoFillV2ScopedTerm? linkedScopedTerm = _scopedTerms
                    .Where(term =>
                        term.Tuple.MediaPlan.chid == linkedChid &&
                        term.Date == scopedTerm.Date &&
                        term.TermIndex == scopedTerm.TermIndex &&
                        HasLowAmrConfidence(term) &&
                        (!overwriteExisting || term.IsEditable))
                    .MinBy(term => term.AmrConfidence);

                if (linkedScopedTerm != null)
                    AddAssignment(linkedScopedTerm);
            }

            return assignments;
        }

        /// <summary>
        /// A null metricType means the window's current metric; row initializers pass a
        /// table-specific metric instead.
        /// </summary>
        private AutoFillV2Stats BuildCurrentStats(AutoFillV2MetricType? metricType = null)
        {
            return CalculateStats(BuildCurrentAssignments(), _intervalMode, metricType ?? _metricType);
        }

        /// <summary>
        /// Starts from current assignments. When the proposal overwrites, it removes those on the
        /// proposal's scoped term ids, then adds one assignment per operation. Operations whose
        /// plan and term id match no scoped term, or whose spotcode has no bag, are skipped.
        /// </summary>
        private AutoFillV2Stats BuildProposedStats(AutoFillV2MetricType metricType)
        {
            if (AcceptedProposal == null)
                return new AutoFillV2Stats();

            List<AutoFillV2Assignment> assignments = BuildCurrentAssignments();
            if (AcceptedProposal.OverwriteExisting)
            {
                HashSet<int> scopedTermIds = AcceptedProposal.ScopedTermIds.ToHashSet();
                assignments = assignments.Where(assignment => !scopedTermIds.Contains(assignment.ScopedTerm.Term.Xmptermid)).ToList();
            }

            foreach (AutoFillV2ProposalOperation operation in AcceptedProposal.Operations)
            {
                AutoFillV2ScopedTerm? scopedTerm = _scopedTerms.FirstOrDefault(term =>
                    term.Tuple.MediaPlan.xmpid == operation.Xmpid &&
                    term.Term.Xmptermid == operation.Xmptermid);
                if (scopedTerm == null || !scopedTerm.SpotMetrics.TryGetValue(operation.Spotcode, out AutoFillV2MetricBag? metrics))
                    continue;

                assignments.Add(new AutoFillV2Assignment
                {
                    ScopedTerm = scopedTerm,
                    Spotcode = operation.Spotcode,
                    Metrics = metrics
                });
            }

            return CalculateStats(assignments, _intervalMode, metricType);
        }

        /// <summary>
        /// Lists the distinct groups of the selected channels by name and takes each group's share
        /// of current stats under table 2's metric. A missing or zero share gets an even fallback.
        /// For example, with 4 groups and shares 60, 40, 0 and 0, the rows start as 60, 40, 25 and
        /// 25 before NormalizePercentRows.
        /// </summary>
        private void InitializeGroupRows()
        {
            _groupRows.Clear();
            var groups = _selectedChannels
                .Select(channel =>
                {
                    ChannelGroupDTO group = _forecastData!.GetChannelGroup(channel);
                    return new { GroupKey = group.chgrid.ToString(CultureInfo.InvariantCulture), GroupName = group.chgrname.Trim() };
                })
                .DistinctBy(item => item.GroupKey)
                .OrderBy(item => item.GroupName)
                .ToList();

            Dictionary<string, decimal> currentPercentages = GetPercentages(BuildCurrentStats(GetTableMetric(2)).GroupValues);
            decimal fallback = groups.Count == 0 ? 0m : 100m / groups.Count;
            foreach (var group in groups)
            {
                _groupRows.Add(new AutoFillV2PercentRow
                {
                    Key = group.GroupKey,
                    Name = group.GroupName,
                    Percentage = currentPercentages.TryGetValue(group.GroupKey, out decimal value) && value > 0 ? value : fallback,
                    Direction = AutoFillV2ConstraintDirection.Flexible
                });
            }

            NormalizePercentRows(_groupRows, true);
        }

        /// <summary>
        /// Each channel's percentage is its share of its own group's current total under table 3's
        /// metric. For example, 30 and 10 out of 40 give 75 and 25. Only when the group total is
        /// zero do all its channels split evenly. A channel with zero in a non-zero group stays at
        /// 0.
        /// </summary>
        private void InitializeChannelRows()
        {
            _channelRows.Clear();
            Dictionary<string, decimal> channelPercentages = GetPercentages(BuildCurrentStats(GetTableMetric(3)).ChannelValues);
            Dictionary<string, List<(string GroupKey, string ChannelKey, string ChannelName)>> channelsByGroup = _selectedChannels
                .Select(channel => (
                    GroupKey: _forecastData!.GetChannelGroup(channel).chgrid.ToString(CultureInfo.InvariantCulture),
                    ChannelKey: channel.chid.ToString(CultureInfo.InvariantCulture),
                    ChannelName: channel.chname.Trim()))
                .GroupBy(item => item.GroupKey)
                .ToDictionary(group => group.Key, group => group.DistinctBy(item => item.ChannelKey).OrderBy(item => item.ChannelName).ToList());

            // Walks groups in _groupRows order, so InitializeGroupRows must have run. A group with
            // no selected channels adds no rows.
            foreach (AutoFillV2PercentRow groupRow in _groupRows)
            {
                List<(string GroupKey, string ChannelKey, string ChannelName)> channels =
                    channelsByGroup.TryGetValue(groupRow.Key, out List<(string GroupKey, string ChannelKey, string ChannelName)>? list)
                        ? list
                        : new List<(string GroupKey, string ChannelKey, string ChannelName)>();
                decimal totalInGroup = channels.Sum(channel => channelPercentages.GetValueOrDefault(channel.ChannelKey));
                decimal fallback = channels.Count == 0 ? 0m : 100m / channels.Count;
                foreach (var channel in channels)
                {
                    decimal current = channelPercentages.GetValueOrDefault(channel.ChannelKey);
                    decimal percentage = totalInGroup > 0 ? current / totalInGroup * 100m : fallback;
                    _channelRows.Add(new AutoFillV2PercentRow
                    {
                        Key = channel.ChannelKey,
                        Name = channel.ChannelName,
                        GroupKey = groupRow.Key,
                        GroupName = groupRow.Name,
                        Percentage = percentage,
                        Direction = AutoFillV2ConstraintDirection.Flexible
                    });
                }
            }

            // Normalized per group, so the channel percentages inside each group are balanced
            // separately.
            foreach (var group in _channelRows.GroupBy(row => row.GroupKey))
            {
                NormalizePercentRows(group.ToList(), true);
            }
        }

        /// <summary>
        /// The "No day part" row is locked at zero and left out of the fallback count. For example,
        /// three named day parts plus "No day part" give a fallback of 33.33 for named parts with
        /// no current share.
        /// </summary>
        private void InitializeDayPartRows()
        {
            _dayPartRows.Clear();
            Dictionary<string, decimal> currentPercentages = GetPercentages(BuildCurrentStats(GetTableMetric(4)).DayPartValues);
            int validDayPartCount = _scopeDayParts.Count(dp => !string.Equals(dp.name?.Trim(), "No day part", StringComparison.OrdinalIgnoreCase));
            decimal fallback = validDayPartCount == 0 ? 0m : 100m / validDayPartCount;
            foreach (DayPartDTO dayPart in _scopeDayParts.OrderBy(dp => dp.name.Trim()))
            {
                bool isLockedZero = string.Equals(dayPart.name?.Trim(), "No day part", StringComparison.OrdinalIgnoreCase);
                _dayPartRows.Add(new AutoFillV2PercentRow
                {
                    Key = dayPart.dpid.ToString(CultureInfo.InvariantCulture),
                    Name = dayPart.name.Trim(),
                    Percentage = isLockedZero ? 0m : (currentPercentages.TryGetValue(dayPart.dpid.ToString(CultureInfo.InvariantCulture), out decimal value) && value > 0 ? value : fallback),
                    Direction = AutoFillV2ConstraintDirection.Flexible,
                    IsLockedZero = isLockedZero
                });
            }

            NormalizePercentRows(_dayPartRows, true);
        }

        /// <summary>
        /// Day rows are built only as weekday rows.
        /// </summary>
        private void InitializeDayRows()
        {
            InitializeWeekdayRows();
        }

        /// <summary>
        /// Keeps only values whose key has a day row before converting them to percentages, so
        /// _dayRows must already be built. Values for other keys do not count toward the total.
        /// </summary>
        private Dictionary<string, decimal> GetDayPercentages(Dictionary<string, decimal> values)
        {
            HashSet<string> dateKeys = _dayRows.Select(row => row.Key).ToHashSet();
            return GetPercentages(values.Where(entry => dateKeys.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => entry.Value));
        }
    }
}
