/*
 * Keeps per-scope drafts of the autofill settings and percentage tables, controls a running
 * calculation, and supplies two candidate-selection helpers. The scope is serialized to a JSON key
 * that indexes Drafts. SaveAutofillDraft writes a snapshot under that key only once _draftReady is
 * set and the key exists, and RestoreDraftOptions and RestoreDraftRows copy a snapshot back into
 * the live fields and rows. While a calculation runs, the buttons and the window-closing handler
 * act on _execution. The daily insertion scheduler keeps only the candidates that grow day cells
 * most evenly, and SelectEfficientCandidate weighs cost against the remaining goal.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    /// <summary>
    /// Built by BuildDraftScopeKey; while it is null, saving does nothing.
    /// </summary>
    private string? _draftScopeKey;
    /// <summary>
    /// Gates saving so that a draft is not written before the window has finished loading its rows.
    /// </summary>
    private bool _draftReady;
    private AutoFillV2Execution? _execution;
    /// <summary>
    /// Created by StartExecutionControls; it polls the execution to decide when Stop may be
    /// pressed.
    /// </summary>
    private DispatcherTimer? _stopAvailabilityTimer;
    /// <summary>
    /// Set when a close request arrives mid-calculation, so the window can close once the
    /// calculation ends.
    /// </summary>
    private bool _closeAfterCalculation;

    private MediaPlanForecastData _forecastData;
    private MediaPlanConverter _mpConverter;

    private AutoFillV2MetricType _metricType;
    private AutoFillV2IntervalMode _intervalMode;
    private IntervalActionScope _intervalActionScope;
    private AutoFillV2ConstraintDirection _goalDirection;
    private decimal _desiredValue;
    private bool _forceIgnoreZeroMajorityPrograms;
    /// <summary>
    /// The three force flags go into the scope key and are ORed into the matching ignore filters on
    /// restore.
    /// </summary>
    private bool _forceIgnoreNoDataPrograms;
    private bool _forceIgnoreNotEmittingPrograms;
    private bool _ignoreAmrBelowEnabled;
    private bool _proposalDirty;

    private TextBlock? _groupsValidationBlock;
    private TextBlock? _daysValidationBlock;
    private TextBlock? _dayPartsValidationBlock;
    private TextBlock? _channelDayPartValidationBlock;
    private TextBlock? _intervalValidationBlock;

    /// <summary>
    /// Each call builds a new dictionary, but its values are the live collections, so saving reads,
    /// and restoring writes, the rows the window currently shows. The integer keys also index
    /// draft.PercentRows.
    /// </summary>
    private Dictionary<int, ObservableCollection<AutoFillV2PercentRow>> GetDraftPercentTables() => new()
    {
        [2] = _groupRows,
        [3] = _channelRows,
        [4] = _dayPartRows,
        [7] = _weekdayRows,
    };

    /// <summary>
    /// Matrix table ids 5 and 6 do not overlap the percent table ids, and they index
    /// draft.MatrixRows.
    /// </summary>
    private Dictionary<int, ObservableCollection<AutoFillV2MatrixRow>> GetDraftMatrixTables() => new()
    {
        [5] = _channelDayPartRows,
        [6] = _intervalSpotRows,
    };

    private string BuildDraftScopeKey()
    {
        if (_forecastData == null)
        {
            throw new InvalidOperationException("Initialize the forecast before creating the Autofill scope.");
        }

        // Every list is sorted, so the same selection made in another order yields the same key.
        // Terms are kept only if they are non-null, in the selected term indices (all when none
        // are selected) and on a visible weekday (all when none are set). A missing day part falls
        // back to EmptyDayPart. FlightStart is today's date, so a draft saved on another day is
        // not found.
        var scope = new
        {
            UserId = MainWindow.user.usrid,
            CampaignId = _forecastData.Campaign.cmpid,
            FlightStart = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            SelectedChannels = _selectedChannels
                .Select(channel => channel.chid)
                .Distinct()
                .OrderBy(id => id)
                .ToArray(),
            Tuples = _selectedTuples
                .OrderBy(tuple => tuple.MediaPlan.xmpid)
                .Select(tuple => new
                {
                    MpId = tuple.MediaPlan.xmpid,
                    ChannelId = tuple.MediaPlan.chid,
                    DayPartId = tuple.MediaPlan.DayPart?.dpid ?? _forecastData.EmptyDayPart.dpid,
                    GroupId = _forecastData.GetChannelGroup(_forecastData.ChidChannelDict[tuple.MediaPlan.chid]).chgrid,
                    Terms = tuple.Terms
                        .Select((term, index) => new { Term = term, Index = index })
                        .Where(item => item.Term != null
                            && (_selectedTermIndices.Count == 0 || _selectedTermIndices.Contains(item.Index))
                            && (_visibleDaysFilter.Count == 0 || _visibleDaysFilter.Contains(item.Term.Date.DayOfWeek)))
                        .OrderBy(item => item.Term.Date)
                        .ThenBy(item => item.Term.Xmptermid)
                        .Select(item => new
                        {
                            TermId = item.Term.Xmptermid,
                            Date = item.Term.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        })
                        .ToArray(),
                })
                .ToArray(),
            AvailableSpotIds = _scopeSpots
                .Select(spot => spot.spotcode)
                .OrderBy(code => code, StringComparer.Ordinal)
                .ToArray(),
            ForceIgnoreZeroMajorityPrograms = _forceIgnoreZeroMajorityPrograms,
            ForceIgnoreNoDataPrograms = _forceIgnoreNoDataPrograms,
            ForceIgnoreNotEmittingPrograms = _forceIgnoreNotEmittingPrograms,
        };

        // The serialized string is the dictionary key, so any change to a listed value, including
        // the force flags, leads to a separate draft.
        return JsonSerializer.Serialize(scope);
    }

    /// <summary>
    /// Copies every value into new tuples, dictionaries and rows, so later edits in the window do
    /// not change a stored draft.
    /// </summary>
    private void SaveAutofillDraft()
    {
        if (!_draftReady || _draftScopeKey == null)
        {
            return;
        }

        var draft = new AutofillDraft
        {
            Goal = (_metricType, _goalDirection, _desiredValue),
            Options = (_intervalMode, _intervalActionScope, _dispersionLevel),
            Filters = (
                _ignoreZeroMajorityPrograms,
                _ignoreNoDataPrograms,
                _ignoreNotEmittingPrograms,
                _ignoreAmrBelowEnabled,
                _ignoreAmrBelowValue),
            Strictness = (_groupStrictness, _channelStrictness, _dayStrictness, _dayPartStrictness, _channelDayPartStrictness, _intervalSpotStrictness),
            Enabled = (_useGroupPercentages, _useChannelPercentages, _useDayPercentages, _useDayPartPercentages, _useChannelDayPartPercentages, _useIntervalSpotPercentages),
            Metrics = new Dictionary<int, AutoFillV2MetricType>(_tableMetrics),
            Edited = new Dictionary<int, bool>(_tableEditedStates),
            Collapsed = new Dictionary<int, bool>(_collapsedSectionStates),
        };

        foreach (var table in GetDraftPercentTables())
        {
            // Only Key, Percentage, Direction and IsLockedZero are kept for a percent row.
            draft.PercentRows[table.Key] = table.Value.Select(row => new AutoFillV2PercentRow
            {
                Key = row.Key,
                Percentage = row.Percentage,
                Direction = row.Direction,
                IsLockedZero = row.IsLockedZero,
            }).ToList();
        }

        foreach (var table in GetDraftMatrixTables())
        {
            draft.MatrixRows[table.Key] = table.Value.Select(CloneDraftMatrixRow).ToList();
        }

        // Replaces any earlier draft for the same scope.
        Drafts[_draftScopeKey] = draft;
    }

    /// <summary>
    /// Makes a deep copy of the row and its cells, so the draft and the live table share no cell
    /// objects.
    /// </summary>
    private static AutoFillV2MatrixRow CloneDraftMatrixRow(AutoFillV2MatrixRow source)
    {
        var clone = new AutoFillV2MatrixRow
        {
            Key = source.Key,
            TargetPercentage = source.TargetPercentage,
            Direction = source.Direction,
        };
        foreach (var cell in source.Cells)
        {
            clone.Cells.Add(new AutoFillV2MatrixCell
            {
                ColumnKey = cell.ColumnKey,
                Percentage = cell.Percentage,
                IsDisabled = cell.IsDisabled,
            });
        }

        return clone;
    }

    private void RestoreDraftOptions(AutofillDraft draft)
    {
        (_metricType, _goalDirection, _desiredValue) = draft.Goal;
        (_intervalMode, _intervalActionScope, _dispersionLevel) = draft.Options;
        (_ignoreZeroMajorityPrograms, _ignoreNoDataPrograms, _ignoreNotEmittingPrograms, _ignoreAmrBelowEnabled, _ignoreAmrBelowValue) = draft.Filters;
        // Whatever the draft holds, a filter that the current scope forces stays on.
        _ignoreZeroMajorityPrograms |= _forceIgnoreZeroMajorityPrograms;
        _ignoreNoDataPrograms |= _forceIgnoreNoDataPrograms;
        _ignoreNotEmittingPrograms |= _forceIgnoreNotEmittingPrograms;
        (_groupStrictness, _channelStrictness, _dayStrictness, _dayPartStrictness, _channelDayPartStrictness, _intervalSpotStrictness) = draft.Strictness;
        (_useGroupPercentages, _useChannelPercentages, _useDayPercentages, _useDayPartPercentages, _useChannelDayPartPercentages, _useIntervalSpotPercentages) = draft.Enabled;
    }

    /// <summary>
    /// Matches rows by Key. Live rows that are missing from the draft keep their current values,
    /// and drafted rows with no live match are dropped. Keys must be unique within a table, because
    /// ToDictionary throws on duplicates.
    /// </summary>
    private void RestoreDraftRows(AutofillDraft draft)
    {
        foreach (var table in GetDraftPercentTables())
        {
            if (!draft.PercentRows.TryGetValue(table.Key, out var drafted))
            {
                continue;
            }

            var byKey = drafted.ToDictionary(row => row.Key);
            foreach (var row in table.Value)
            {
                if (byKey.TryGetValue(row.Key, out var savedRow))
                {
                    row.Percentage = savedRow.Percentage;
                    row.Direction = savedRow.Direction;
                    row.IsLockedZero = savedRow.IsLockedZero;
                }
            }
        }

        foreach (var table in GetDraftMatrixTables())
        {
            if (!draft.MatrixRows.TryGetValue(table.Key, out var drafted))
            {
                continue;
            }

            var byKey = drafted.ToDictionary(row => row.Key);
            foreach (var row in table.Value)
            {
                // Target and direction are restored only for matched rows. Cells are matched by
                // ColumnKey in the same way, so a column added since saving keeps its default.
                if (!byKey.TryGetValue(row.Key, out var savedRow))
                {
                    continue;
                }

                row.TargetPercentage = savedRow.TargetPercentage;
                row.Direction = savedRow.Direction;
                var savedCells = savedRow.Cells.ToDictionary(cell => cell.ColumnKey);
                foreach (var cell in row.Cells)
                {
                    if (savedCells.TryGetValue(cell.ColumnKey, out var savedCell))
                    {
                        cell.Percentage = savedCell.Percentage;
                        cell.IsDisabled = savedCell.IsDisabled;
                    }
                }
            }
        }

        // Edited and collapsed states are replaced wholesale rather than merged.
        CopyDraftDictionary(draft.Edited, _tableEditedStates);
        CopyDraftDictionary(draft.Collapsed, _collapsedSectionStates);
    }

    private static void CopyDraftDictionary<TKey, TValue>(Dictionary<TKey, TValue> source, Dictionary<TKey, TValue> destination)
        where TKey : notnull
    {
        // The destination instance is kept and refilled, so other holders of the same dictionary
        // see the restored entries.
        destination.Clear();
        foreach (var entry in source)
        {
            destination.Add(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// Stop starts disabled. DispatcherTimer ticks on the UI thread every 200 ms and copies
    /// execution.CanStop onto the button, so Stop becomes available only once the execution reports
    /// it can stop.
    /// </summary>
    private void StartExecutionControls(AutoFillV2Execution execution)
    {
        btnCancelCalculation.IsEnabled = true;
        btnStopCalculation.IsEnabled = false;
        _stopAvailabilityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _stopAvailabilityTimer.Tick += (_, _) => btnStopCalculation.IsEnabled = execution.CanStop;
        _stopAvailabilityTimer.Start();
    }

    /// <summary>
    /// Cancel discards the run. Both buttons are disabled immediately so that neither can be
    /// pressed again while the cancellation completes.
    /// </summary>
    private void btnCancelCalculation_Click(object sender, RoutedEventArgs e)
    {
        _execution?.Cancel();
        btnCancelCalculation.IsEnabled = false;
        btnStopCalculation.IsEnabled = false;
        SetBusyMessage("Cancelling Autofill", "Discarding the current calculation.");
    }

    private void btnStopCalculation_Click(object sender, RoutedEventArgs e)
    {
        // Stop is ignored unless the execution exists and currently allows stopping.
        if (_execution?.CanStop != true)
        {
            return;
        }

        _execution.RequestStop();
        btnStopCalculation.IsEnabled = false;
        SetBusyMessage("Stopping Autofill", "Preparing the current solution for review.");
    }

    /// <summary>
    /// With no calculation running, the close proceeds. Otherwise the close is refused, the intent
    /// to close is recorded, and the run is cancelled.
    /// </summary>
    private void OnCalculationWindowClosing(object sender, CancelEventArgs e)
    {
        if (_execution == null)
        {
            return;
        }

        e.Cancel = true;
        _closeAfterCalculation = true;
        _execution.Cancel();
    }

    /// <summary>
    /// Requires day percentages on, table 7 measured in Insertations, and every day row Flexible.
    /// An empty _dayRows passes the last check, because All is true on an empty sequence.
    /// </summary>
    private bool UseDailyInsertionScheduling()
    {
        return _useDayPercentages
            && GetTableMetric(7) == AutoFillV2MetricType.Insertations
            && _dayRows.All(row => row.Direction == AutoFillV2ConstraintDirection.Flexible);
    }

    /// <summary>
    /// Returns an identity filter when daily scheduling does not apply. Target rows from all lists
    /// are flattened into one weight map by key, and ToDictionary throws if two lists share a key.
    /// </summary>
    private Func<List<AutoFillV2Candidate>, List<AutoFillV2Candidate>> CreateDailyInsertionScheduler(
        AutoFillV2Stats stats,
        Dictionary<string, List<AutoFillV2PercentRow>> targets,
        Func<AutoFillV2Candidate, List<AutoFillV2Assignment>> getBundle)
    {
        if (!UseDailyInsertionScheduling())
        {
            return candidates => candidates;
        }

        var weights = targets.Values
            .SelectMany(rows => rows)
            .ToDictionary(row => row.Key, row => row.Percentage);

        // Each candidate's day cells, computed lazily and reused both for
        // scoring and for selection.
        var cache = new Dictionary<AutoFillV2Candidate, (string ChannelKey, string DayKey, int Count)[]>();

        // First pass: for each cell a candidate would touch, the projected ratio is (current value
        // + added count) / weight. The lowest such ratio is recorded per channel across all
        // candidates.
        return candidates =>
        {
            var projectedByMatrixKey = new Dictionary<(string, int), decimal>();
            var lowestRatioByChannel = new Dictionary<string, decimal>();

            foreach (var candidate in candidates)
            {
                if (!cache.TryGetValue(candidate, out var breakdown))
                {
                    // Assignments are grouped by channel and by the channel-day matrix key. Cells
                    // with a missing or zero weight are dropped, which also keeps the division
                    // below from dividing by zero.
                    breakdown = getBundle(candidate)
                        .GroupBy(a => (a.ScopedTerm.ChannelKey, DayKey: MakeMatrixKey(a.ScopedTerm.ChannelKey, GetDayKey(a.ScopedTerm.Date))))
                        .Where(g => weights.GetValueOrDefault(g.Key.DayKey) > 0)
                        .Select(g => (g.Key.ChannelKey, g.Key.DayKey, Count: g.Count()))
                        .ToArray();
                    cache[candidate] = breakdown;
                }

                foreach (var (channelKey, dayKey, count) in breakdown)
                {
                    // The ratio depends only on the cell and the count added, so it is shared
                    // across candidates.
                    var projectedKey = (dayKey, count);
                    if (!projectedByMatrixKey.TryGetValue(projectedKey, out var ratio))
                    {
                        // For example, a cell holding 4 with weight 20 that receives 1 more gives
                        // (4 + 1) / 20 = 0.25.
                        ratio = (stats.ChannelDateValues.GetValueOrDefault(dayKey) + count) / weights[dayKey];
                        projectedByMatrixKey[projectedKey] = ratio;
                    }

                    if (!lowestRatioByChannel.TryGetValue(channelKey, out var lowestRatio) || ratio < lowestRatio)
                    {
                        lowestRatioByChannel[channelKey] = ratio;
                    }
                }
            }

            // A candidate's penalty is the largest gap between its projected cell ratios and its
            // channel's lowest ratio. For example, if channel A's options project 0.25 and 0.30, a
            // spot in the 0.30 cell costs 0.05 and one in the 0.25 cell costs 0. Candidates that
            // touch no weighted cell score 0.
            var tolerance = 0.0000001m;
            var selected = new List<AutoFillV2Candidate>();
            var bestPenalty = decimal.MaxValue;
            foreach (var candidate in candidates)
            {
                decimal penalty = 0;
                foreach (var (channelKey, dayKey, count) in cache[candidate])
                {
                    penalty = Math.Max(
                        penalty,
                        projectedByMatrixKey[(dayKey, count)] - lowestRatioByChannel[channelKey]);
                }

                // A strictly better penalty, beyond the tolerance, resets the list. The next check
                // then adds that candidate along with later ties, so every candidate within the
                // tolerance of the minimum survives. An empty input returns an empty list.
                if (penalty + tolerance < bestPenalty)
                {
                    bestPenalty = penalty;
                    selected.Clear();
                }

                if (penalty <= bestPenalty + tolerance)
                {
                    selected.Add(candidate);
                }
            }

            return selected;
        };
    }

    private bool HasEnabledPercentageTargets() =>
        _useGroupPercentages
        || _useChannelPercentages
        || _useDayPercentages
        || _useDayPartPercentages
        || _useChannelDayPartPercentages
        || _useIntervalSpotPercentages;

    /// <summary>
    /// Builds one key per assignment that holds only the dimensions an enabled table constrains,
    /// with disabled fields left empty. The keys are sorted ordinally and joined, so two bundles
    /// that hit the same cells in any order share a key.
    /// </summary>
    private string GetAllocationKey(List<AutoFillV2Assignment> bundle)
    {
        return string.Join(";", bundle
            .Select(assignment =>
            {
                var term = assignment.ScopedTerm;
                return string.Join("|",
                    _useGroupPercentages ? term.GroupKey : "",
                    _useChannelPercentages || _useChannelDayPartPercentages || _useDayPercentages ? term.ChannelKey : "",
                    _useDayPartPercentages || _useChannelDayPartPercentages ? term.DayPartKey : "",
                    _useDayPercentages ? GetDayKey(term.Date) : "",
                    _useIntervalSpotPercentages ? GetIntervalKey(term.Date, _intervalMode) : "",
                    _useIntervalSpotPercentages ? assignment.Spotcode.ToString() : "");
            })
            .OrderBy(key => key, StringComparer.Ordinal));
    }

    /// <summary>
    /// Expects at least one candidate, because ordered[0] is read directly. Ties on cost are broken
    /// by term id and then spot code, so the choice is repeatable.
    /// </summary>
    private AutoFillV2Candidate SelectEfficientCandidate(
        IEnumerable<AutoFillV2Candidate> candidates,
        Func<AutoFillV2Candidate, decimal> cost,
        Func<AutoFillV2Candidate, decimal> goalValue,
        decimal remainingGoal)
    {
        var ordered = candidates
            .OrderBy(cost)
            .ThenBy(candidate => candidate.ScopedTerm.Term.Xmptermid)
            .ThenBy(candidate => candidate.Spotcode)
            .ToList();
        var cheapest = ordered[0];
        // The cheapest candidate wins when the goal is already met or when it does not overshoot
        // what remains.
        if (remainingGoal <= 0 || goalValue(cheapest) <= remainingGoal)
        {
            return cheapest;
        }

        // Otherwise the choice is limited to candidates costing at most 20% more than the
        // cheapest, and the one whose value is nearest the remaining goal is taken. For example,
        // with the cheapest at cost 100 and value 50 against a remaining 30, a candidate at cost
        // 110 and value 32 (gap 2) beats it (gap 20).
        var maximumCost = cost(cheapest) * 1.20m;
        return ordered
            .Where(candidate => cost(candidate) <= maximumCost)
            .OrderBy(candidate => Math.Abs(goalValue(candidate) - remainingGoal))
            .ThenBy(cost)
            .ThenBy(candidate => candidate.ScopedTerm.Term.Xmptermid)
            .ThenBy(candidate => candidate.Spotcode)
            .First();
    }
}
