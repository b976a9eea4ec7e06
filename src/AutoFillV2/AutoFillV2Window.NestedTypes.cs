/*
 * Holds the window's nested helper types and the static scoring helpers used when placing spots.
 * TableValidationText builds warnings for percentage tables whose totals miss 100, AutofillDraft
 * groups the form's settings into tuples and int-keyed dictionaries, and IntervalActionScopeOption
 * pairs a scope with a display label. The three balance-cost methods count assignments on each
 * bucket date, optionally limited to one channel or group. They then sum each date's gap from the
 * average through DailyGapBeyondTolerance, with a tolerance of 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CampaignEditor.AutoFillV2;

public partial class AutoFillV2Window : Window
{
    private sealed class TableValidationText
    {
        /// <summary>
        /// Each wrapper passes its table title, and optionally a row description, to Build, so any
        /// non-empty result is a warning for that table.
        /// </summary>
        public static string Groups(decimal current) => Build(current, "Set Channel Groups Percentages");
        public static string Days(decimal current) => Build(current, "Set Percentage Per Days");
        public static string DayParts(decimal current) => Build(current, "Set Day Part Percentages");
        public static string ChannelDayPart(decimal current) => Build(current, "Set Day Parts Per Channels");
        public static string ChannelDayPartRow(string channelName, decimal current) => Build(current, "Set Day Parts Per Channels", $"Channel: {channelName}");
        public static string IntervalSpot(decimal current) => Build(current, "Set time interval and spots", "Overall interval percentages");
        public static string IntervalSpotRow(string intervalName, decimal current) => Build(current, "Set time interval and spots", $"Spot percentages for interval: {intervalName}");
        public static string ChannelGroup(string groupName, decimal current) => Build(current, "Set Channel Percentages", $"Group: {groupName}");

        /// <summary>
        /// Built without looking at any total, so this text is returned whenever the caller asks
        /// for it.
        /// </summary>
        public static string Disabled(string sectionName) => $"{sectionName} are not used in this calculation.";

        private static string Build(decimal current, string tableName, string? rowDescription = null)
        {
            // A total within 0.01 of 100 counts as valid and yields an empty string. For example,
            // 99.995 gives an empty string, while 99.98 gives a warning.
            if (Math.Abs(current - 100m) <= 0.01m)
            {
                return string.Empty;
            }

            // Blank or null row descriptions produce just the table name; otherwise the row is
            // appended after a dash.
            var location = string.IsNullOrWhiteSpace(rowDescription)
                ? $"Table: {tableName}"
                : $"Table: {tableName} — {rowDescription}";

            return $"{location}. Percentages are not adding up to 100%. " +
                   $"Current total: {FormatNumber(current)}%.";
        }
    }

    private sealed class AutofillDraft
    {
        /// <summary>
        /// One goal made of a metric, a direction and a target value.
        /// </summary>
        public (AutoFillV2MetricType MetricType, AutoFillV2ConstraintDirection Constraint, decimal Value) Goal;
        public Dictionary<int, AutoFillV2MetricType> Metrics = new();
        public Dictionary<int, bool> Edited = new();
        public Dictionary<int, bool> Collapsed = new();
        public (AutoFillV2IntervalMode Mode, IntervalActionScope Scope, int DispersionLevel) Options;
        public (bool IgnoreZeroMajorityPrograms, bool IgnoreNoDataPrograms, bool IgnoreNotEmittingPrograms, bool IgnoreAmrBelowEnabled, decimal IgnoreAmrBelowValue) Filters;
        public Dictionary<int, List<AutoFillV2PercentRow>> PercentRows = new();
        public Dictionary<int, List<AutoFillV2MatrixRow>> MatrixRows = new();
        /// <summary>
        /// Strictness and Enabled use the same six section names, one entry per section.
        /// </summary>
        public (int Groups, int Channels, int Days, int DayParts, int ChannelDayParts, int Intervals) Strictness;
        public (bool Groups, bool Channels, bool Days, bool DayParts, bool ChannelDayParts, bool Intervals) Enabled;
    }

    private sealed class IntervalActionScopeOption
    {
        public IntervalActionScope Scope { get; init; }
        public string Label { get; init; } = string.Empty;
        /// <summary>
        /// List controls that call ToString show the label instead of the type name.
        /// </summary>
        public override string ToString() => Label;
    }

    internal static decimal ChannelDateBalanceCost(IReadOnlyCollection<AutoFillV2Assignment> assignments, string channelKey, IReadOnlyCollection<DateOnly> bucketDates)
    {
        // Gives one count per entry in bucketDates, so a date with no matching assignments
        // contributes a zero.
        var counts = bucketDates.Select(date => assignments.Count(a => a.ScopedTerm.ChannelKey == channelKey && a.ScopedTerm.Date == date)).ToList();
        // With zero or one date there is nothing to balance, so the cost is 0. This check also
        // keeps Average from running on an empty list.
        if (counts.Count <= 1)
        {
            return 0m;
        }

        // For example, counts 3, 1 and 2 give an average of 2. Each count is then scored against 2
        // with a tolerance of 1.
        var average = counts.Average(count => (decimal)count);
        return counts.Sum(count => DailyGapBeyondTolerance(count, average, 1m));
    }

    internal static decimal GroupDateBalanceCost(IReadOnlyCollection<AutoFillV2Assignment> assignments, string groupKey, IReadOnlyCollection<DateOnly> bucketDates)
    {
        var counts = bucketDates.Select(date => assignments.Count(a => a.ScopedTerm.GroupKey == groupKey && a.ScopedTerm.Date == date)).ToList();
        if (counts.Count <= 1)
        {
            return 0m;
        }

        var average = counts.Average(count => (decimal)count);
        return counts.Sum(count => DailyGapBeyondTolerance(count, average, 1m));
    }

    /// <summary>
    /// Builds a new assignment from the candidate's ScopedTerm, Spotcode and Metrics.
    /// </summary>
    internal static AutoFillV2Assignment Clone(AutoFillV2Candidate candidate) => new()
    {
        ScopedTerm = candidate.ScopedTerm,
        Spotcode = candidate.Spotcode,
        Metrics = candidate.Metrics
    };

    internal static decimal DateBalanceCost(IReadOnlyCollection<AutoFillV2Assignment> assignments, IReadOnlyCollection<DateOnly> bucketDates)
    {
        // Same calculation as the channel and group versions, but it counts every assignment on
        // each date without filtering.
        var counts = bucketDates.Select(date => assignments.Count(a => a.ScopedTerm.Date == date)).ToList();
        if (counts.Count <= 1)
        {
            return 0m;
        }

        var average = counts.Average(count => (decimal)count);
        return counts.Sum(count => DailyGapBeyondTolerance(count, average, 1m));
    }
}
