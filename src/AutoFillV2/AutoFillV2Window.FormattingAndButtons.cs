/*
 * Provides the shared number helpers, key builders, option-ordering routines and button handlers
 * for the Autofill window. Calculate validates the goal, marks any visible proposal dirty, shows a
 * busy overlay, and runs BuildProposalIterative on a worker thread while progress text flows back
 * to the UI. The result is stored in AcceptedProposal and the proposed stats, and Accept closes
 * the dialog with it. The static helpers turn raw totals into percentages, tolerances and weights,
 * and the Order* methods rank candidate options by deficit, usage and rotation for the proposal
 * search. The _execution field is both the re-entry guard and the identity that progress reports
 * are checked against.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    private static readonly Dictionary<string, AutofillDraft> Drafts = new();

    private static readonly SolidColorBrush[] TableBrushes = new[]
    {
        CreateBrush(84, 110, 122),
        CreateBrush(0, 121, 107),
        CreateBrush(67, 160, 71),
        CreateBrush(251, 140, 0),
        CreateBrush(230, 81, 0),
        CreateBrush(30, 136, 229),
        CreateBrush(142, 36, 170)
    };

    /// <summary>
    /// Built by index from TableBrushes, so each dimmed brush sits at the same index as its source
    /// brush.
    /// </summary>
    private static readonly SolidColorBrush[] TableBrushesDimmed =
        TableBrushes.Select(b => DimBrush(b, 0.3)).ToArray();

    private static readonly SolidColorBrush DefaultBrush = CreateBrush(216, 27, 96);

    private static Dictionary<string, decimal> GetPercentages(Dictionary<string, decimal> values)
    {
        var total = values.Values.Sum();
        // A zero or negative total yields an empty map rather than zeros per key, so callers see
        // no keys at all; {A:30, B:10} gives A=75, B=25.
        if (total <= 0m)
        {
            return new Dictionary<string, decimal>();
        }

        return values.ToDictionary(kv => kv.Key, kv => kv.Value / total * 100m);
    }

    private static Dictionary<string, decimal> GetPercentagesAgainstTargetTotal(
        Dictionary<string, decimal> values,
        decimal targetTotal)
    {
        // Unlike GetPercentages, this keeps every key and reports 0 for each when the target is
        // not positive.
        if (targetTotal <= 0m)
        {
            return values.Keys.ToDictionary(key => key, _ => 0m);
        }

        return values.ToDictionary(kv => kv.Key, kv => kv.Value / targetTotal * 100m);
    }

    private static decimal GetTolerance(int strictness)
    {
        // Strictness is clamped to 1..10. Two linear pieces give a percent that is divided by 100:
        // 1 → 5.0% (0.05), 5 → 2.2% (0.022), 6 → 1.45% (0.0145), 10 → 0.45% (0.0045). The step
        // from 5 to 6 (0.75 points) is wider than the 0.7 steps below it and the 0.25 steps above
        // it.
        strictness = Math.Max(1, Math.Min(strictness, 10));
        var toleranceRatio = strictness <= 5
            ? 5.0m - (strictness - 1) * 0.7m
            : 1.7m - (strictness - 5) * 0.25m;
        return toleranceRatio / 100m;
    }

    private static decimal GetStrictnessWeight(int strictness)
    {
        strictness = Math.Max(1, Math.Min(strictness, 10));
        // Quadratic in the clamped strictness: 1 → 1.45, 5 → 12.25, 10 → 46, so a gap counts far
        // more at high strictness.
        return 1m + strictness * strictness * 0.45m;
    }

    private static decimal ApplyStrictnessWeight(decimal gap, int strictness)
        => gap * GetStrictnessWeight(strictness);

    /// <summary>
    /// Tries the current culture first, then the invariant culture, so both "1,5" and "1.5" can
    /// parse depending on locale. NumberStyles.Any also accepts currency symbols; thousands
    /// separators are accepted only when neither culture parses the text without them.
    /// </summary>
    private static decimal ParseDecimal(string text, decimal fallback)
    {
        var noThousands = System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands;
        if (decimal.TryParse(text, noThousands,
                System.Globalization.CultureInfo.CurrentCulture, out var value))
        {
            return value;
        }

        if (decimal.TryParse(text, noThousands,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return value;
        }

        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out value))
        {
            return value;
        }

        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return value;
        }

        // Reached when all four attempts fail, which includes null or empty text.
        return fallback;
    }

    private static string FormatNumber(decimal value)
        => decimal.Round(value, 2).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);

    private static string FormatWholeNumber(decimal value)
        => decimal.Round(value, 0, MidpointRounding.AwayFromZero)
            .ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    private static decimal PercentDifference(decimal expected, decimal actual)
    {
        // A zero expectation cannot be divided by, so any non-zero actual counts as a full 100%
        // difference.
        if (expected == 0m)
        {
            return actual == 0m ? 0m : 100m;
        }

        // Unsigned and relative to the expectation: expected 200, actual 150 gives 25.
        return Math.Abs(actual - expected) / Math.Abs(expected) * 100m;
    }

    private static string FormatSignedPercent(decimal actual, decimal expected)
    {
        if (expected == 0m)
        {
            return actual == 0m ? "0%" : "100%";
        }

        // The percent format multiplies by 100: expected 200, actual 150 gives -0.25, shown as
        // "-25%"; the third section prints an exact match as "0%".
        return ((actual - expected) / expected).ToString("+0.##%;-0.##%;0%",
            System.Globalization.CultureInfo.CurrentCulture);
    }

    private static string MakeMatrixKey(string rowKey, string columnKey) => rowKey + "|" + columnKey;

    private static string MakeIntervalSpotKey(string intervalKey, char spotcode) => $"{intervalKey}|{spotcode}";

    private static string GetDayKey(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Week keys pair the ISO week of TimeFormat.GetWeekOfYear with its ISO year, so the days of a
    /// week that crosses New Year share one key.
    /// </summary>
    private static string GetIntervalKey(DateOnly date, AutoFillV2IntervalMode intervalMode)
    {
        // Month keys have the shape yyyy-MM and day keys yyyy-MM-dd; only the week branch combines
        // the ISO year with the week number.
        return intervalMode switch
        {
            AutoFillV2IntervalMode.Month => $"{date.Year:D4}-{date.Month:D2}",
            AutoFillV2IntervalMode.Day => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            _ => $"{System.Globalization.ISOWeek.GetYear(date.ToDateTime(TimeOnly.MinValue)):D4}-W{TimeFormat.GetWeekOfYear(date):D2}"
        };
    }

    private static string GetIntervalLabel(DateOnly date, AutoFillV2IntervalMode intervalMode)
    {
        // The week label carries no year, so two weeks with the same number in different years
        // share a label even though their interval keys differ.
        return intervalMode switch
        {
            AutoFillV2IntervalMode.Month => date.ToDateTime(TimeOnly.MinValue)
                .ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
            AutoFillV2IntervalMode.Day => date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
            _ => $"Week {TimeFormat.GetWeekOfYear(date)}"
        };
    }

    private void ShowEmptyProposalMessage(AutoFillV2Stats currentStats, AutoFillV2Proposal proposal)
    {
        // Only an empty proposal gets an explanation; a proposal with operations is shown in the
        // comparison panels instead.
        if (proposal.Operations.Count > 0)
            return;

        var metricDisplayName = _metricType switch
        {
            AutoFillV2MetricType.GRP => "GRP",
            AutoFillV2MetricType.Budget => "Budget",
            AutoFillV2MetricType.Insertations => "Insertions",
            _ => _metricType.ToString()
        };

        var currentValue = currentStats.TotalValue;
        // For a Minimum goal any value at or above the request counts as reached, so the "already
        // exceed" branch below can only be hit under the other goal direction, where only an exact
        // match counts.
        var reachedRequestedValue = _goalDirection == AutoFillV2ConstraintDirection.Minimum
            ? currentValue >= _desiredValue
            : currentValue == _desiredValue;

        var diagnosticDetails =
            $"Current {metricDisplayName}: {FormatNumber(currentValue)}\n" +
            $"Requested {metricDisplayName}: {FormatNumber(_desiredValue)}";

        string message;

        // With overwrite on, an empty proposal is not harmless, so this branch gets its own text
        // and the warning icon below.
        if (proposal.OverwriteExisting)
        {
            message =
                "Autofill did not find any replacement spots to propose.\n\n" +
                diagnosticDetails + "\n\n" +
                "Review the target, enabled percentage tables, filters, and available positions.\n\n" +
                "No changes have been applied. With overwrite enabled, accepting this empty proposal can remove existing spots in the selected scope.";
        }
        else
        {
            message = proposal.StoppedEarly
                ? "Autofill was stopped before any additional spots were selected.\n\n" + diagnosticDetails
                : reachedRequestedValue
                    ? "The main target is already met by the existing spots in the selected scope. Autofill proposed no additional spots.\n\n" +
                      diagnosticDetails + "\n\n" +
                      "This refers to the main target; it does not confirm that every percentage distribution is satisfied."
                    : currentValue > _desiredValue
                        ? "The existing spots in the selected scope already exceed the requested target. Autofill proposed no additional spots.\n\n" +
                          diagnosticDetails + "\n\n" +
                          "Adding spots cannot reduce the current total. Review the target or the existing spots."
                        : "Autofill could not find additional spots to propose with the current settings. The requested target has not been reached.\n\n" +
                          diagnosticDetails + "\n\n" +
                          "Review the enabled percentage tables, filters, and available positions.";
        }

        MessageBox.Show(
            message,
            "Autofill result",
            MessageBoxButton.OK,
            proposal.OverwriteExisting
                ? MessageBoxImage.Warning
                : MessageBoxImage.Information);
    }

    private void SetBusyState(bool isBusy)
    {
        busyOverlay.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        gridTables.IsEnabled = !isBusy;
        chkOverwrite.IsEnabled = !isBusy;
        btnCalculate.IsEnabled = !isBusy;
        // Mirrors the rule set after a calculation: Accept needs a proposal that either has
        // operations or would overwrite existing spots.
        btnAccept.IsEnabled = !isBusy && AcceptedProposal != null &&
            (AcceptedProposal.Operations.Count > 0 || AcceptedProposal.OverwriteExisting);
        btnClose.IsEnabled = !isBusy;

        // OverrideCursor applies to the whole application, so it must be reset to null when the
        // busy state ends.
        Mouse.OverrideCursor = isBusy ? Cursors.Wait : null;

        // The busy text is restored to its defaults on exit so the next run does not open with the
        // last progress message.
        if (!isBusy)
        {
            tbBusyTitle.Text = "Calculation in process";
            tbBusyMessage.Text = "Please wait while Autofill searches for the best solution.";
        }
    }

    private void SetBusyMessage(string title, string message)
    {
        tbBusyTitle.Text = title;
        tbBusyMessage.Text = message;
    }

    private async void btnCalculate_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: a Calculate is already in flight.
        if (_execution != null)
            return;

        // Validate the main goal
        if (_desiredValue <= 0)
        {
            MessageBox.Show("Please specify the main goals.",
                "Auto fill",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var execution = new AutoFillV2Execution(null);
        // Assigned before the try so the progress callback and the finally block can compare
        // against this exact execution.
        _execution = execution;

        try
        {
            // Any change the user makes to percentage tables, target, overwrite toggle, or
            // goal direction while a prior proposal is visible should invalidate that proposal.
            // Calculate is the explicit "I accept the latest inputs" action, so we only let
            // Accept Proposal through once a fresh BuildProposal call succeeds.
            MarkProposalDirty();
            RefreshComparisonPanels();

            SetBusyState(true);
            StartExecutionControls(execution);
            SetBusyMessage("Preparing Autofill", "Collecting visible terms and checking your constraints.");
            // Yielding lets the dispatcher render the overlay and busy text before the synchronous
            // stats collection and the worker start.
            await Task.Yield();

            var currentStats = BuildCurrentStats();
            // Stats and the checkbox are read here on the UI thread because WPF controls cannot be
            // touched from inside Task.Run.
            var overwriteExisting = chkOverwrite.IsChecked == true;
            // Progress is created on the UI thread, so its callback is posted back there; the
            // check drops late reports from an execution that has been replaced, cancelled or
            // asked to stop.
            var progress = new Progress<(string Title, string Message)>(state =>
            {
                if (ReferenceEquals(_execution, execution) && !execution.IsCancellationRequested && !execution.StopRequested)
                {
                    SetBusyMessage(state.Title, state.Message);
                }
            });

            var proposal = await System.Threading.Tasks.Task.Run(
                () => BuildProposalIterative(currentStats, overwriteExisting, progress, execution));

            // A cancellation that arrived while the worker ran surfaces here and is caught by the
            // filtered handler below; other exceptions, including cancellations the execution did
            // not request, go to the general handler and show their message.
            execution.ThrowIfCancelled();

            _currentStats = currentStats;
            AcceptedProposal = proposal;
            // Clearing the dirty flag only after a successful build is what lets btnAccept_Click
            // pass.
            _proposalDirty = false;
            _proposedStats = BuildProposedStats(_metricType);
            btnAccept.IsEnabled = proposal.Operations.Count > 0 || proposal.OverwriteExisting;
            RefreshUi();

            // Hidden before the message box so the overlay is not left over the window while the
            // modal message is open.
            SetBusyState(false);

            ShowEmptyProposalMessage(currentStats, proposal);
        }
        catch (OperationCanceledException) when (execution.IsCancellationRequested)
        {
            // A cancelled run leaves no valid proposal, so any earlier one stays invalidated.
            MarkProposalDirty();
            RefreshComparisonPanels();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Auto fill",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _stopAvailabilityTimer?.Stop();
            _stopAvailabilityTimer = null;
            // _execution is cleared before the busy state ends so a fresh Calculate can start, and
            // before Close so closing does not see a run in flight.
            _execution = null;
            execution.Dispose();

            SetBusyState(false);

            // If the user clicked X while a calculation was applying, close the window now,
            // *after* this finally block has stopped the timer and cleared _execution.
            if (_closeAfterCalculation)
            {
                Close();
            }
        }
    }

    private void btnAccept_Click(object sender, RoutedEventArgs e)
    {
        // Blocks accepting a proposal built from inputs that have since changed, or when no
        // calculation has succeeded.
        if (_proposalDirty || AcceptedProposal == null)
            return;

        DialogResult = true;
        Close();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    internal static decimal PercentOf(IDictionary<string, decimal> values, string key)
    {
        var total = values.Values.Sum();
        if (total <= 0m)
        {
            return 0m;
        }

        // A key missing from the map counts as 0%, as does every key when the total is not
        // positive.
        return values.TryGetValue(key, out var value) ? value / total * 100m : 0m;
    }

    internal static decimal Occupancy(int count, int capacity)
    {
        if (capacity <= 0)
        {
            // A missing or non-positive capacity ranks as fuller than any real ratio; otherwise 3
            // of 4 gives 0.75.
            return decimal.MaxValue;
        }

        return (decimal)count / capacity;
    }

    internal static string DayKey(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    internal static int GetUsageCount(IReadOnlyDictionary<string, int> usageCounts, string scopeKey, string optionKey)
    {
        // Usage is stored under the scope|option matrix key; an unseen pair counts as 0.
        return usageCounts.GetValueOrDefault(MakeMatrixKey(scopeKey, optionKey));
    }

    internal static List<string> OrderSecondaryOptions(
        IEnumerable<string> availableOptions,
        IList<string> baseOrder,
        Func<string, decimal> deficitSelector,
        IReadOnlyDictionary<string, int> primaryUsageCounts,
        string primaryScopeKey,
        IReadOnlyDictionary<string, int> secondaryUsageCounts,
        string secondaryScopeKey,
        IReadOnlyDictionary<string, int> globalUsageCounts,
        Func<string, decimal>? broaderPrioritySelector = null)
    {
        // Available options keep their baseOrder position first, and options absent from baseOrder
        // follow in their own order, so Index below records that combined order.
        var ordered = DistinctPreserveOrder(baseOrder.Where(option => availableOptions.Contains(option)));
        ordered.AddRange(DistinctPreserveOrder(availableOptions.Where(option => !ordered.Contains(option))));

        // Both selectors run once per option inside Select. Ranking: options with a positive
        // deficit come first, largest deficit first; then less primary and secondary usage; then
        // positive broader priority, highest first; then less global usage; then the smallest
        // surplus; then the combined order. With deficits A=5, B=-2, C=3, the order starts A, C,
        // then B.
        return ordered
            .Select((option, index) => new
            {
                Option = option,
                Index = index,
                Deficit = deficitSelector(option),
                PrimaryUsage = GetUsageCount(primaryUsageCounts, primaryScopeKey, option),
                SecondaryUsage = GetUsageCount(secondaryUsageCounts, secondaryScopeKey, option),
                GlobalUsage = globalUsageCounts.GetValueOrDefault(option),
                BroaderPriority = broaderPrioritySelector?.Invoke(option) ?? 0m
            })
            .OrderByDescending(item => item.Deficit > 0m ? 1 : 0)
            .ThenByDescending(item => item.Deficit > 0m ? item.Deficit : 0m)
            .ThenBy(item => item.PrimaryUsage)
            .ThenBy(item => item.SecondaryUsage)
            .ThenByDescending(item => item.BroaderPriority > 0m ? 1 : 0)
            .ThenByDescending(item => item.BroaderPriority > 0m ? item.BroaderPriority : 0m)
            .ThenBy(item => item.GlobalUsage)
            .ThenBy(item => item.Deficit > 0m ? 0m : Math.Abs(item.Deficit))
            .ThenBy(item => item.Index)
            .Select(item => item.Option)
            .ToList();
    }

    internal static List<string> OrderSecondaryOptionsWithRotation(
        IEnumerable<string> availableOptions,
        IList<string> baseOrder,
        IReadOnlyDictionary<string, int> primaryUsageCounts,
        string primaryScopeKey,
        IReadOnlyDictionary<string, int> secondaryUsageCounts,
        string secondaryScopeKey,
        IReadOnlyDictionary<string, int> globalUsageCounts,
        int cursor,
        Func<string, decimal>? broaderPrioritySelector = null)
    {
        // Same base-then-remaining order as OrderSecondaryOptions, then rotated by cursor, so the
        // cursor decides which of several equally ranked options comes first.
        var rotated = RotateListIterative(DistinctPreserveOrder(baseOrder
            .Where(option => availableOptions.Contains(option)))
            .Concat(DistinctPreserveOrder(availableOptions.Where(option => !baseOrder.Contains(option))))
            .ToList(),
            cursor);

        // No deficit is considered here; the ranking is by usage and broader priority only, with
        // position in the rotated list as the final tie-break. The priority selector is evaluated
        // separately for each of its two sort keys.
        return rotated
            .OrderBy(option => GetUsageCount(primaryUsageCounts, primaryScopeKey, option))
            .ThenBy(option => GetUsageCount(secondaryUsageCounts, secondaryScopeKey, option))
            .ThenByDescending(option => (broaderPrioritySelector?.Invoke(option) ?? 0m) > 0m ? 1 : 0)
            .ThenByDescending(option => broaderPrioritySelector?.Invoke(option) ?? 0m)
            .ThenBy(option => globalUsageCounts.GetValueOrDefault(option))
            .ThenBy(option => rotated.IndexOf(option))
            .ToList();
    }

    internal static List<T> OrderPrimaryOptions<T>(
        IEnumerable<T> availableOptions,
        IList<T> baseOrder,
        Func<T, decimal> deficitSelector)
    {
        var ordered = DistinctPreserveOrder(baseOrder.Where(option => availableOptions.Contains(option)));
        ordered.AddRange(DistinctPreserveOrder(availableOptions.Where(option => !ordered.Contains(option))));

        // The deficit-only form of the secondary ranking: positive deficits first and largest
        // first, then the smallest surplus, then the combined base order.
        return ordered
            .Select((option, index) => new
            {
                Option = option,
                Index = index,
                Deficit = deficitSelector(option)
            })
            .OrderByDescending(item => item.Deficit > 0m ? 1 : 0)
            .ThenByDescending(item => item.Deficit > 0m ? item.Deficit : 0m)
            .ThenBy(item => item.Deficit > 0m ? 0m : Math.Abs(item.Deficit))
            .ThenBy(item => item.Index)
            .Select(item => item.Option)
            .ToList();
    }

    internal static bool IsWeekend(DateOnly date)
    {
        return date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
    }

    /// <summary>
    /// Uses the same ISO year and week pairing as the Week interval mode, so these keys match the
    /// weekly interval keys.
    /// </summary>
    internal static string WeekKey(DateOnly date) => GetIntervalKey(date, AutoFillV2IntervalMode.Week);

    internal static decimal DailyGapBeyondTolerance(int count, decimal average, decimal tolerance = 1m)
    {
        // Only the distance beyond the tolerance counts: count 7, average 4 and tolerance 1 give
        // 2, while count 4 against an average of 4.5 gives 0.
        var gap = Math.Abs(count - average) - tolerance;
        return Math.Max(0m, gap);
    }

    internal static string BalanceKey(string channelKey, DateOnly date) => $"{channelKey}|{date:yyyy-MM-dd}";

    // True if the candidate is not a low-confidence AMR term, or if its program week
    // holds no low-confidence AMR assignment yet. When removedAssignment is supplied
    // it is excluded from the count first so replace operations don't penalise themselves.
    internal static bool WouldFitWeekCapacityForLowConfidenceAmr(
        AutoFillV2Candidate candidate,
        IReadOnlyCollection<AutoFillV2Assignment> assignments,
        AutoFillV2Assignment? removedAssignment = null)
    {
        if (!HasLowAmrConfidence(candidate.ScopedTerm))
        {
            return true;
        }

        var targetWeekKey = GetProgramWeekKey(candidate.ScopedTerm);
        var existingCount = assignments.Count(assignment =>
            HasLowAmrConfidence(assignment.ScopedTerm) &&
            GetProgramWeekKey(assignment.ScopedTerm) == targetWeekKey);

        if (removedAssignment != null &&
            HasLowAmrConfidence(removedAssignment.ScopedTerm) &&
            GetProgramWeekKey(removedAssignment.ScopedTerm) == targetWeekKey)
        {
            // A replace that removes a low-confidence AMR assignment from the same week frees that
            // assignment's slot for the candidate.
            existingCount--;
        }

        // At most one low-confidence AMR assignment per program week: one existing gives false,
        // but one existing that is also the removed assignment leaves 0 and gives true.
        return existingCount < 1;
    }
}
