/*
 * A month-selection control with two modes: separate month and year combo boxes, or one combo box
 * listing every month of the campaign range. Callers set the range with SetCampaignDateRange and
 * the mode with SetCampaignScopedMode. Until the Loaded handler has run, these setters only store
 * values, and the first Loaded then applies the mode and builds the options. SelectedMonthStart
 * reads whichever combo box the current mode shows and falls back to the campaign start month when
 * nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.Orders.Controls;

public partial class MonthPicker : UserControl
{
    /// <summary>
    /// Set once by the Loaded handler; the public setters check it so the combo boxes are not
    /// filled before the control has loaded.
    /// </summary>
    private bool _isInitialized;
    private bool _useCampaignScopedMode;
    /// <summary>
    /// Both dates hold the first day of a month once SetCampaignDateRange has run; before that they
    /// default to today.
    /// </summary>
    private DateTime _campaignStartDate = DateTime.Today;
    private DateTime _campaignEndDate = DateTime.Today;
    /// <summary>
    /// Reused across rebuilds: cleared and refilled, then reassigned as ItemsSource after a null so
    /// the combo box shows the new contents.
    /// </summary>
    private List<MonthOption> _combinedMonths = new();

    public MonthPicker()
    {
        InitializeComponent();
        Loaded += MonthPicker_Loaded;
    }

    public DateTime SelectedMonthStart
    {
        get
        {
            if (_useCampaignScopedMode)
            {
                MonthOption? selectedCombinedMonth = cbMonthCombined.SelectedItem as MonthOption;
                // With no selection, the first day of the campaign start month is returned.
                return selectedCombinedMonth?.StartDate ?? new DateTime(_campaignStartDate.Year, _campaignStartDate.Month, 1);
            }

            MonthListItem? selectedMonth = cbMonthSplit.SelectedItem as MonthListItem;
            int month = selectedMonth?.Number ?? _campaignStartDate.Month;
            // With no year selected, the campaign start year is used, so the result always has a
            // valid month and year.
            int year = cbYearSplit.SelectedItem is int selectedYear
                ? selectedYear
                : _campaignStartDate.Year;

            return new DateTime(year, month, 1);
        }
    }

    public void SetCampaignDateRange(DateTime campaignStartDate, DateTime campaignEndDate)
    {
        _campaignStartDate = new DateTime(campaignStartDate.Year, campaignStartDate.Month, 1);
        _campaignEndDate = new DateTime(campaignEndDate.Year, campaignEndDate.Month, 1);
        // An end month before the start month is clamped to the start, so the month list holds at
        // least one entry.
        if (_campaignEndDate < _campaignStartDate) _campaignEndDate = _campaignStartDate;

        if (!_isInitialized) return;
        RebuildOptions();
    }

    public void SetCampaignScopedMode(bool useCampaignScopedMode)
    {
        _useCampaignScopedMode = useCampaignScopedMode;
        if (!_isInitialized) return;

        ApplyMode();
        RebuildOptions();
    }

    private void MonthPicker_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised again when the control is reattached; the flag limits handler
        // wiring and the first rebuild to one run.
        if (_isInitialized) return;
        _isInitialized = true;

        cbYearSplit.SelectionChanged += cbYearSplit_SelectionChanged;
        ApplyMode();
        RebuildOptions();
    }

    private void cbYearSplit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || _useCampaignScopedMode) return;
        SelectSplitMonth();
    }

    private void ApplyMode()
    {
        if (gridSplit == null || gridCombined == null) return;

        gridSplit.Visibility = _useCampaignScopedMode ? Visibility.Collapsed : Visibility.Visible;
        gridCombined.Visibility = _useCampaignScopedMode ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RebuildOptions()
    {
        if (_useCampaignScopedMode)
        {
            RebuildCombinedMonthOptions();
            return;
        }

        RebuildSplitMonthOptions();
    }

    private void RebuildSplitMonthOptions()
    {
        if (cbMonthSplit == null || cbYearSplit == null) return;

        var months = Enumerable.Range(1, 12)
            .Select(month => new MonthListItem
            {
                Number = month,
                Name = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month)
            })
            .ToList();

        // Years span three on each side of the campaign, e.g. a 03.2024–02.2025 campaign lists
        // 2021 through 2028, eight years.
        int startYear = _campaignStartDate.Year - 3;
        int endYear = _campaignEndDate.Year + 3;
        var years = Enumerable.Range(startYear, endYear - startYear + 1).ToList();

        // Clearing ItemsSource first forces the combo box to rebind even when the new list is
        // equivalent.
        cbMonthSplit.ItemsSource = null;
        cbMonthSplit.ItemsSource = months;
        cbYearSplit.ItemsSource = null;
        cbYearSplit.ItemsSource = years;

        // Setting SelectedItem raises SelectionChanged, which also runs SelectSplitMonth; the
        // explicit call below then selects the month again.
        cbYearSplit.SelectedItem = years.Contains(_campaignStartDate.Year)
            ? _campaignStartDate.Year
            : years.FirstOrDefault();

        SelectSplitMonth();
    }

    private void SelectSplitMonth()
    {
        var months = cbMonthSplit?.ItemsSource as IEnumerable<MonthListItem>;
        if (months == null) return;

        // The month shown is always the campaign start month, whatever year is selected.
        int targetMonth = _campaignStartDate.Month;
        if (cbYearSplit.SelectedItem is int selectedYear && selectedYear > _campaignEndDate.Year)
            targetMonth = Math.Min(targetMonth, 12);
        cbMonthSplit.SelectedItem = months.FirstOrDefault(month => month.Number == targetMonth)
            ?? months.FirstOrDefault();
    }

    private void RebuildCombinedMonthOptions()
    {
        if (cbMonthCombined == null) return;
        _combinedMonths.Clear();

        var start = new DateTime(_campaignStartDate.Year, _campaignStartDate.Month, 1);
        var end = new DateTime(_campaignEndDate.Year, _campaignEndDate.Month, 1);
        // Inclusive month-by-month walk, e.g. start 11.2024 and end 02.2025 give four entries,
        // November through February.
        for (var month = start; month <= end; month = month.AddMonths(1))
        {
            _combinedMonths.Add(new MonthOption
            {
                StartDate = month,
                Label = month.ToString("MMMM yyyy", CultureInfo.CurrentCulture)
            });
        }

        cbMonthCombined.ItemsSource = null;
        cbMonthCombined.ItemsSource = _combinedMonths;
        // Preselects the campaign start month, falling back to the first entry.
        cbMonthCombined.SelectedItem = _combinedMonths.FirstOrDefault(month => month.StartDate == new DateTime(_campaignStartDate.Year, _campaignStartDate.Month, 1))
            ?? _combinedMonths.FirstOrDefault();
    }

    /// <summary>
    /// ToString supplies the text the combo box shows for an item without a template; the split
    /// mode only uses Number.
    /// </summary>
    private sealed class MonthListItem
    {
        public int Number { get; set; }
        public string Name { get; set; } = string.Empty;

        public override string ToString() => Name;
    }

    private sealed class MonthOption
    {
        public DateTime StartDate { get; set; }
        public string Label { get; set; } = string.Empty;

        public override string ToString() => Label;
    }
}
