/*
 * A WPF user control for picking a week, in one of two layouts. In split mode a year combo drives
 * a week combo that lists every ISO week of the chosen year. In campaign-scoped mode a single
 * combo lists segments ending on Sunday, clipped to the campaign range. The two setters only
 * record the range and mode until Loaded has run; after that they rebuild the combos at once, so
 * callers may set them before or after loading. SelectedWeekStart reads whichever combo the
 * current mode uses and falls back to the campaign start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.Orders.Controls
{
    public partial class WeekPicker : UserControl
    {
        /// <summary>
        /// Set once in Loaded; before that, the setters store state without touching the combos.
        /// </summary>
        private bool _isInitialized;
        private bool _useCampaignScopedMode;
        /// <summary>
        /// Both dates are kept at midnight, and SetCampaignDateRange never leaves the end before
        /// the start.
        /// </summary>
        private DateTime _campaignStartDate = DateTime.Today;
        private DateTime _campaignEndDate = DateTime.Today;
        /// <summary>
        /// Segments for campaign-scoped mode, replaced on each rebuild.
        /// </summary>
        private List<WeekOption> _weeks = new();

        public WeekPicker()
        {
            InitializeComponent();
            Loaded += WeekPicker_Loaded;
        }

        public DateTime SelectedWeekStart
        {
            get
            {
                // The first segment starts on the campaign start date itself, so in this mode the
                // result can be a mid-week day rather than a Monday.
                if (_useCampaignScopedMode)
                {
                    var selected = cbWeekCombined.SelectedItem as WeekOption;
                    return selected?.StartDate ?? _campaignStartDate.Date;
                }

                // Split mode builds the date from ISO year and week, so the result is a Monday;
                // missing selections fall back to the campaign start's ISO year and week.
                var year = cbYearSplit.SelectedItem is int selectedYear
                    ? selectedYear
                    : ISOWeek.GetYear(_campaignStartDate);
                var selectedWeek = cbWeekSplit.SelectedItem as WeekOption;
                var week = selectedWeek?.Week ?? ISOWeek.GetWeekOfYear(_campaignStartDate);
                return ISOWeek.ToDateTime(year, week, DayOfWeek.Monday);
            }
        }

        public void SetCampaignDateRange(DateTime campaignStartDate, DateTime campaignEndDate)
        {
            _campaignStartDate = campaignStartDate.Date;
            _campaignEndDate = campaignEndDate.Date;

            // A reversed range becomes a single day, so the segment loop still yields exactly one
            // entry.
            if (_campaignEndDate < _campaignStartDate)
            {
                _campaignEndDate = _campaignStartDate;
            }

            if (!_isInitialized)
            {
                return;
            }

            RebuildOptions();
        }

        public void SetCampaignScopedMode(bool useCampaignScopedMode)
        {
            _useCampaignScopedMode = useCampaignScopedMode;

            if (!_isInitialized)
            {
                return;
            }

            ApplyMode();
            RebuildOptions();
        }

        private void WeekPicker_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            // After this hookup, changing the selected year regenerates the week list.
            cbYearSplit.SelectionChanged += cbYearSplit_SelectionChanged;
            ApplyMode();
            RebuildOptions();
        }

        private void cbYearSplit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || _useCampaignScopedMode)
            {
                return;
            }

            RebuildSplitWeekOptions();
        }

        private void ApplyMode()
        {
            if (gridSplit == null || gridCombined == null)
            {
                return;
            }

            gridSplit.Visibility = _useCampaignScopedMode
                ? Visibility.Collapsed
                : Visibility.Visible;

            gridCombined.Visibility = _useCampaignScopedMode
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void RebuildOptions()
        {
            if (_useCampaignScopedMode)
            {
                RebuildCombinedWeekOptions();
                return;
            }

            RebuildSplitYearOptions();
            RebuildSplitWeekOptions();
        }

        private void RebuildSplitYearOptions()
        {
            if (cbYearSplit == null)
            {
                return;
            }

            // ISO years can differ from calendar years near January, since 30 December 2024
            // belongs to ISO 2025. For a campaign inside ISO 2024, the list is 2021 to 2027, seven
            // years.
            var minYear = ISOWeek.GetYear(_campaignStartDate) - 3;
            var maxYear = ISOWeek.GetYear(_campaignEndDate) + 3;
            var years = Enumerable.Range(minYear, maxYear - minYear + 1).ToList();

            cbYearSplit.ItemsSource = null;
            cbYearSplit.ItemsSource = years;
            cbYearSplit.SelectedItem = years.Contains(ISOWeek.GetYear(_campaignStartDate))
                ? ISOWeek.GetYear(_campaignStartDate)
                : years.FirstOrDefault();
        }

        private void RebuildSplitWeekOptions()
        {
            if (cbWeekSplit == null || cbYearSplit.SelectedItem is not int selectedYear)
            {
                return;
            }

            // This is 52 or 53, depending on the ISO year.
            int weeksInYear = ISOWeek.GetWeeksInYear(selectedYear);
            var weeks = Enumerable.Range(1, weeksInYear)
                .Select(week => new WeekOption
                {
                    Week = week,
                    StartDate = ISOWeek.ToDateTime(selectedYear, week, DayOfWeek.Monday),
                    EndDate = ISOWeek.ToDateTime(selectedYear, week, DayOfWeek.Sunday),
                    Label = $"Week {week:00}"
                })
                .ToList();

            cbWeekSplit.ItemsSource = null;
            cbWeekSplit.ItemsSource = weeks;

            // The campaign's own week is preselected only when its ISO year is the one shown; any
            // other year opens on week 1.
            int defaultWeek = ISOWeek.GetYear(_campaignStartDate) == selectedYear
                ? ISOWeek.GetWeekOfYear(_campaignStartDate)
                : 1;

            cbWeekSplit.SelectedItem = weeks.FirstOrDefault(week => week.Week == defaultWeek) ?? weeks.FirstOrDefault();
        }

        private void RebuildCombinedWeekOptions()
        {
            if (cbWeekCombined == null)
            {
                return;
            }

            _weeks = new List<WeekOption>();

            // For example, Wednesday 3 January 2024 to Tuesday 16 January 2024 gives 3–7 Jan (week
            // 01), 8–14 Jan (week 02) and 15–16 Jan (week 03).
            DateTime cursor = _campaignStartDate.Date;
            while (cursor <= _campaignEndDate)
            {
                DateTime segmentEnd = GetSegmentEnd(cursor, _campaignEndDate);
                int week = ISOWeek.GetWeekOfYear(cursor);

                _weeks.Add(new WeekOption
                {
                    Week = week,
                    StartDate = cursor,
                    EndDate = segmentEnd,
                    Label = BuildWeekLabel(week, cursor, segmentEnd)
                });

                // The day after a Sunday is a Monday, so every segment after the first starts on a
                // Monday. The cursor always moves forward, so the loop ends.
                cursor = segmentEnd.AddDays(1);
            }

            cbWeekCombined.ItemsSource = null;
            cbWeekCombined.ItemsSource = _weeks;
            // The first segment starts at the campaign start, so this picks the first entry.
            cbWeekCombined.SelectedItem = _weeks.FirstOrDefault(week => week.StartDate == _campaignStartDate.Date)
                ?? _weeks.FirstOrDefault();
        }

        private static DateTime GetSegmentEnd(DateTime segmentStart, DateTime campaignEndDate)
        {
            // Sunday is 0 in DayOfWeek, so a Wednesday (3) gives (0 - 3 + 7) % 7 = 4 days to
            // Sunday. A Sunday start gives 0, which makes a one-day segment.
            int daysToSunday = ((int)DayOfWeek.Sunday - (int)segmentStart.DayOfWeek + 7) % 7;
            DateTime weekSunday = segmentStart.AddDays(daysToSunday);

            return weekSunday <= campaignEndDate ? weekSunday : campaignEndDate;
        }

        private static string BuildWeekLabel(int week, DateTime startDate, DateTime endDate)
        {
            string startText = startDate.ToString("d MMMM", CultureInfo.CurrentCulture);
            // Years are shown only when a segment crosses New Year, e.g. "Week 01 (30 December
            // 2024 - 5 January 2025)" under an English culture.
            string endText = startDate.Year == endDate.Year
                ? endDate.ToString("d MMMM", CultureInfo.CurrentCulture)
                : endDate.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

            if (startDate.Year != endDate.Year)
            {
                startText = startDate.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
            }

            return $"Week {week:00} ({startText} - {endText})";
        }

        /// <summary>
        /// ToString returns Label, so a ComboBox without an item template displays the label.
        /// </summary>
        private sealed class WeekOption
        {
            public int Week { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Label { get; set; } = string.Empty;

            public override string ToString()
            {
                return Label;
            }
        }
    }
}
