/*
 * Hosts a set of report grids in a tab control, fills them with goal data pushed in from a shared
 * GridsDataManipulation object, and exports them to Excel worksheets. Initialize must run first:
 * it stores the campaign and forecast data, fills the day-part combo box, sets up the reach tab,
 * builds every grid and places each in its presenter. Incoming data is cached in _data and
 * _dayPartData, but only the grid on the currently selected tab is bound; switching tabs rebinds
 * the cached data to the newly shown grid. Radio buttons and the day-part combo box send display
 * choices back to the manipulation object. For some tabs the grid's scroll bar is moved out of its
 * own panel into a shared presenter and put back when that tab is left.
 */
namespace CampaignEditor.UserControls
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System;
    using CampaignEditor.Helpers;
    using Database.DTOs.CampaignDTO;
    using Database.DTOs.ChannelDTO;
    using Database.DTOs.DayPartDTO;
    using Database.Entities;
    using Database.DTOs.SpotDTO;
    using CampaignEditor.UserControls.ForecastGrids;
    using CampaignEditor.UserControls.ForecastGrids.VeltaLix;
    using OfficeOpenXml;

    /// <summary>
    /// Interaction logic for ReportGrids.xaml
    /// </summary>
    public partial class ReportGrids : UserControl
    {
        /// <summary>
        /// Parsed from the campaign's cmpsdate and cmpedate in Initialize; used to build the grids,
        /// to gate the last-import label and to detect a whole-campaign span in SetDescriptionText.
        /// </summary>
        private DateTime startDate;
        private DateTime endDate;
        private CampaignDTO _campaign;
        private GridsDataManipulation gridsDataManipulation;
        /// <summary>
        /// Index of the tab last handled by tcGrids_SelectionChanged. It starts at 0, so until the
        /// tab changes only the summary grid is bound by AssignDataValues.
        /// </summary>
        private int selectedTabIndex;
        /// <summary>
        /// Stored only by AssignDataValues; tab switches and export reuse it for both the flat and
        /// the day-part grids.
        /// </summary>
        private bool _useDelta;
        private MediaPlanForecastData _forecastData;

        public SummaryGrid sumGrid = new SummaryGrid();
        public DayPartsOverviewGrid dpOverviewGrid = new DayPartsOverviewGrid();
        public ChannelsOverviewGrid cgGrid = new ChannelsOverviewGrid();
        public ReachTabItem reachTabItem = new ReachTabItem();
        public DGHistGrid dgHist = new DGHistGrid();
        public SpotsWeeklyGrid weeklyGrid = new SpotsWeeklyGrid();

        public List<SpotDTO> _spots;
        public List<ChannelDTO> _channels;

        public ObservableRangeCollection<MediaPlanTuple> _visibleTuples;
        public ObservableRangeCollection<ChannelDTO> _selectedChannels;
        public List<ChannelDTO> _visibleChannels;
        /// <summary>
        /// Latest day-part data, kept even when tab 1 is not shown so that a later tab switch or
        /// export can bind it.
        /// </summary>
        private Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> _dayPartData;
        private Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> _data;
        /// <summary>
        /// Maps a tab index to the panel its scroll bar was taken from, so
        /// RemoveScrollBarFromContent can return the bar to the same place.
        /// </summary>
        private Dictionary<int, Panel> tabIndexScrollBarPanel = new Dictionary<int, Panel>();
        public ObservableRangeCollection<MediaPlanRealized> _mpRealized;

        /// <summary>
        /// gridsDataManipulation stays null until Initialize, so the day-part handler subscribed
        /// here relies on Initialize having run before the grid raises its event.
        /// </summary>
        public ReportGrids()
        {
            this.InitializeComponent();

            dpOverviewGrid.DayPartCalculationChanged += DpOverviewGrid_DayPartCalculationChanged;
        }

        /// <summary>
        /// Passes the new flag to the shared manipulation object, then has it transform its data
        /// and recompute goals, in that sequence.
        /// </summary>
        private void DpOverviewGrid_DayPartCalculationChanged(object sender, BoolValueEventArgs e)
        {
            this.gridsDataManipulation.SetDayParts(e.Value);
            this.gridsDataManipulation.TransformData();
            this.gridsDataManipulation.RecalculateGoals();
        }

        /// <summary>
        /// Order matters: _forecastData and the dates must be set before the day-part, reach and
        /// grid setup read them, and the grids must be constructed before SetPlaceholders puts them
        /// into their presenters.
        /// </summary>
        public void Initialize(CampaignDTO campaign, GridsDataManipulation gridsDataManipulation, MediaPlanForecastData forecastData)
        {
            this._campaign = campaign;
            this._forecastData = forecastData;

            startDate = TimeFormat.YMDStringToDateTime(this._campaign.cmpsdate);
            endDate = TimeFormat.YMDStringToDateTime(this._campaign.cmpedate);

            this.gridsDataManipulation = gridsDataManipulation;

            InitializeDayParts();
            InitializeReach();

            ConstructGrids();

            SetPlaceholders();
        }

        /// <summary>
        /// Forces an immediate layout pass of the radio-button area and the tab control instead of
        /// waiting for the next one.
        /// </summary>
        public void UpdateLayouts()
        {
            gridReportsRadioButtons.UpdateLayout();
            tcGrids.UpdateLayout();
        }

        /// <summary>
        /// Always caches the data but binds it only when the day-part tab (index 1) is active.
        /// Unlike AssignDataValues, useDelta is passed on here but not stored.
        /// </summary>
        public void AssignDayPartDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> data, bool useDelta = false)
        {
            this._dayPartData = data;

            if (selectedTabIndex == 1)
            {                
                this.dpOverviewGrid.AssignDataValues(data, useDelta);
                this.dpOverviewGrid.BindDataValues();
            }
        }

        /// <summary>
        /// Caches the data and flag, then binds the grid of the active tab: index 0 binds the
        /// summary grid, 2 the weekly grid, and any other index, including 1 and 3, binds the
        /// channel grid.
        /// </summary>
        public void AssignDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data, bool useDelta = false)
        {
            this._useDelta = useDelta;
            this._data = data;

            switch (selectedTabIndex)
            {
                case 0:
                    this.sumGrid.AssignDataValues(data);
                    this.sumGrid.BindDataValues();
                    break;                
                case 2:
                    this.weeklyGrid.AssignDataValues(data, _useDelta);
                    this.weeklyGrid.BindDataValues();
                    break;
                case 3:

                    this.cgGrid.AssignDataValues(data, _useDelta);
                    this.cgGrid.BindDataValues();
                    break;
                default:

                    this.cgGrid.AssignDataValues(data, _useDelta);
                    this.cgGrid.BindDataValues();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the reach tab from the stored campaign and forecast data.
        /// </summary>
        public void TargetsChanged()
        {
            if (this.reachTabItem != null)
            {
                this.reachTabItem.Initialize(_campaign, _forecastData);
            }
        }

        /// <summary>
        /// The number of targets comes from the forecast data; the channel grid gets its period
        /// range only after it is constructed.
        /// </summary>
        private void ConstructGrids()
        {
            this.sumGrid.ConstructGrid(startDate, endDate, _forecastData.Targets.Count());
            this.dpOverviewGrid.ConstructGrid(startDate, endDate, _forecastData.Targets.Count());
            this.cgGrid.ConstructGrid(_forecastData.Targets.Count(), _forecastData.Channels, _forecastData.ChidGlobalCHGroupDict);
            this.cgGrid.ConfigurePeriods(this.startDate, this.endDate);
            this.weeklyGrid.ConstructGrid(startDate, endDate, _forecastData.Targets, _forecastData.Spots);
        }

        private void SetPlaceholders()
        {
            this.sumGridPresenter.Content = this.sumGrid;
            this.dpOverviewPresenter.Content = this.dpOverviewGrid;
            this.cgGridPresenter.Content = this.cgGrid;
            this.reachTabItemPresenter.Content = this.reachTabItem;
            this.dgHistPresenter.Content = this.dgHist;
            weeklyGridPresenter.Content = weeklyGrid;       
        }
      
        /// <summary>
        /// Rebuilds the combo box with a synthetic first entry of id -2 followed by each key of the
        /// forecast data's DayPartsDict. Clearing the items can raise SelectionChanged with no
        /// selected item, which the selection handler ignores.
        /// </summary>
        private void InitializeDayParts()
        {
            cbDayPart.Items.Clear();

            var dictOfDPs = _forecastData.DayPartsDict.Keys;

            var allDayPart = new DayPartDTO(-2, _campaign.clid, "All day parts", "1234567", _campaign.tv);
            cbDayPart.Items.Add(allDayPart);

            foreach (var dp in dictOfDPs)
            {
                cbDayPart.Items.Add(dp);
            }
        }

        /// <summary>
        /// Remembers the selected dpid, rebuilds the list and reselects by dpid. Example: if dpid 5
        /// was selected and is gone after the rebuild, the first entry (the id -2 one) is chosen.
        /// With nothing selected, index 0 is chosen; the list always holds at least the synthetic
        /// entry.
        /// </summary>
        public void RefreshDayParts()
        {
            var selectedDayPartId = (cbDayPart.SelectedItem as DayPartDTO)?.dpid;

            InitializeDayParts();

            if (selectedDayPartId.HasValue)
            {
                cbDayPart.SelectedItem = cbDayPart.Items.OfType<DayPartDTO>().FirstOrDefault(dayPart => dayPart.dpid == selectedDayPartId.Value)
                                         ?? cbDayPart.Items.OfType<DayPartDTO>().FirstOrDefault();
            }
            else if (cbDayPart.Items.Count > 0)
            {
                cbDayPart.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Besides initializing the reach tab, subscribes so reach values it raises are forwarded
        /// to the manipulation object.
        /// </summary>
        private void InitializeReach()
        {
            reachTabItem.Initialize(_campaign, _forecastData);
            reachTabItem.UpdateReach += ReachTabItem_UpdateReach;
        }

        private void ReachTabItem_UpdateReach(object sender, UpdateReachEventArgs e)
        {
            gridsDataManipulation.UpdateTotalReach(e.Reaches);
        }
       
        /// <summary>
        /// Enables the realized mode and records the import date. The comparison modes need both
        /// planned and realized data, so they are enabled here only if planned is already enabled;
        /// AddPlanned mirrors this, so whichever of the two calls comes second turns them on.
        /// </summary>
        public void AddRealizations(DateOnly lastDateImport)
        {
            this.rbRealized.IsEnabled = true;
            SetLastDataImportDate(lastDateImport);

            if (this.rbPlanned.IsEnabled)
            {
                this.rbDifference.IsEnabled = true;
                this.rbToGo.IsEnabled = true;
                this.rbRealizedPlanned.IsEnabled = true;
                this.rbDifferenceApproved.IsEnabled = true;
            }
        }

        /// <summary>
        /// On the first call, planned is enabled and checked, which raises Checked and, once the
        /// Loaded handlers are attached, switches the shown data to "planned".
        /// </summary>
        public void AddPlanned()
        {
            if (!this.rbPlanned.IsEnabled)
            {
                this.rbPlanned.IsEnabled = true;
                this.rbPlanned.IsChecked = true;
            }

            if (this.rbRealized.IsEnabled)
            {
                this.rbDifference.IsEnabled = true;
                this.rbToGo.IsEnabled = true;
                this.rbRealizedPlanned.IsEnabled = true;
                this.rbDifferenceApproved.IsEnabled = true;
            }
        }

        /// <summary>
        /// The label shows the date only when it is later than the campaign start; for example, an
        /// import date equal to the start shows "-". The separation date is passed to the
        /// manipulation object in every case.
        /// </summary>
        private void SetLastDataImportDate(DateOnly lastDateImport)
        {
            string sLastDateImport = "-";

            if (lastDateImport > DateOnly.FromDateTime(this.startDate))
            {
                sLastDateImport = lastDateImport.ToShortDateString();
            }

            this.lblLastDataDate.Content = "Last data imported from: " + sLastDateImport;

            this.gridsDataManipulation.SeparationDate = lastDateImport;
        }
        
        public void SetFiltersVisibility(bool isVisible = true)
        {
            if (isVisible)
                this.tbFilter.Visibility = Visibility.Visible;
            else
                this.tbFilter.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// An empty string clears the text rather than leaving a bare "Filters: " prefix.
        /// </summary>
        public void UpdateFiltersText(string text)
        {
            if (text != "")
            {
                this.tbFilter.Text = "Filters: " + text;
            }
            else
            {
                this.tbFilter.Text = "";
            }
        }

        /// <summary>
        /// The span counts as the whole campaign only when both dates match the campaign start and
        /// end by day number. With version 0, any data label containing "planned" or equal to
        /// "cummulative" shows the no-approved-version message instead. Otherwise, for example,
        /// data "planned" with version 2 gives a text naming planned data and version 2, then the
        /// span phrase.
        /// </summary>
        public void SetDescriptionText(string data, int version, DateOnly sDate, DateOnly eDate)
        {
            bool isSpanMaxLength = sDate.DayNumber == DateOnly.FromDateTime(this.startDate).DayNumber && eDate.DayNumber == DateOnly.FromDateTime(this.endDate).DayNumber;

            string spanText = "";

            if (isSpanMaxLength)
            {
                spanText = ", for the duration of the whole campaign";
            }
            else
            {
                spanText = $", from {sDate.ToShortDateString()} to {eDate.ToShortDateString()} (included)";
            }

            string descriptionText = string.Empty;
            bool containsPlanned = data.Contains("planned");

            if (version == 0 && (containsPlanned || data == "cummulative"))
            {
                descriptionText = "No version is set as Approved";
            }
            else
            {
                descriptionText = $"Displayed " + data + ( containsPlanned? $" (version {version})": "") +  " data " + spanText;
            }

            this.tbDescription.Text = descriptionText;
        }

        /// <summary>
        /// The null guard covers Checked events raised before Initialize has supplied the
        /// manipulation object; each radio-button handler below follows the same pattern with its
        /// own mode string.
        /// </summary>
        private void rbPlanned_Checked(object sender, RoutedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            this.gridsDataManipulation.ChangeDataForShowing("planned");
        }

        private void rbRealized_Checked(object sender, RoutedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            this.gridsDataManipulation.ChangeDataForShowing("realized");
        }

        private void rbDifference_Checked(object sender, RoutedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            this.gridsDataManipulation.ChangeDataForShowing("difference");
        }

        private void rbToGo_Checked(object sender, RoutedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            this.gridsDataManipulation.ChangeDataForShowing("togo");
        }

        private void rbRealizedPlanned_Checked(object sender, RoutedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            this.gridsDataManipulation.ChangeDataForShowing("realizedplanned");
        }

        private void rbDifferenceApproved_Checked(object sender, RoutedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            this.gridsDataManipulation.ChangeDataForShowing("differenceapproved");
        }

        /// <summary>
        /// Ignores a missing selection, which occurs while the item list is cleared and refilled.
        /// </summary>
        private void cbDayPart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.gridsDataManipulation == null)
                return;

            DayPartDTO? selectedItem = this.cbDayPart.SelectedItem as DayPartDTO;

            if (selectedItem != null)
            {
                this.gridsDataManipulation.ChangeDayPartForShowing(selectedItem);
            }
        }

        /// <summary>
        /// "forecast" shows To Go and hides Difference, "validation" does the reverse, and a check
        /// on the button being hidden moves to the one being shown; any other string leaves the
        /// buttons unchanged.
        /// </summary>
        public void SetRadioButtonsVisibility(string data)
        {
            if (data == "forecast")
            {
                this.rbDifference.Visibility = Visibility.Collapsed;
                this.rbToGo.Visibility = Visibility.Visible;

                if (rbDifference.IsChecked.Value)
                {
                    this.rbToGo.IsChecked = true;
                }
            }
            else if (data == "validation")
            {
                this.rbToGo.Visibility = Visibility.Collapsed;
                this.rbDifference.Visibility = Visibility.Visible;

                if (rbToGo.IsChecked.Value)
                {
                    this.rbDifference.IsChecked = true;
                }
            }
        }
              

        /// <summary>
        /// The handlers are attached only on load, so Checked events raised earlier, such as those
        /// from initial XAML state, are not forwarded; Unloaded detaches them and a later load
        /// attaches them again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.rbPlanned.Checked += rbPlanned_Checked;
            this.rbRealized.Checked += rbRealized_Checked;
            this.rbDifference.Checked += rbDifference_Checked;
            this.rbToGo.Checked += rbToGo_Checked;
            this.rbRealizedPlanned.Checked += rbRealizedPlanned_Checked;
            this.rbDifferenceApproved.Checked += rbDifferenceApproved_Checked;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.rbPlanned.Checked -= rbPlanned_Checked;
            this.rbRealized.Checked -= rbRealized_Checked;
            this.rbDifference.Checked -= rbDifference_Checked;
            this.rbToGo.Checked -= rbToGo_Checked;
            this.rbRealizedPlanned.Checked -= rbRealizedPlanned_Checked;
            this.rbDifferenceApproved.Checked -= rbDifferenceApproved_Checked;
        }

        /// <summary>
        /// SelectionChanged is a routed event that also bubbles up from nested selectors such as
        /// the day-part combo box or a grid, so an unchanged tab index returns early. Otherwise the
        /// old tab's scroll bar is put back, the index is updated, the cached data is rebound, and
        /// the new grid's Loaded event is hooked so its scroll bar can be moved once it exists in
        /// the visual tree.
        /// </summary>
        private void tcGrids_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (selectedTabIndex == tcGrids.SelectedIndex)
                return;

            if (selectedTabIndex > 1 && selectedTabIndex <= 6 && tabIndexScrollBarPanel.ContainsKey(selectedTabIndex))
            {
                UserControl? userControl = GetUserControlByTabIndex(selectedTabIndex);

                if (userControl != null)
                {
                    userControl.Loaded -= GridUserControl_Loaded;
                }

                // Must run before selectedTabIndex is updated, because RemoveScrollBarFromContent
                // looks up the panel by the current index.
                RemoveScrollBarFromContent();
            }

            selectedTabIndex = tcGrids.SelectedIndex;

            // Tabs 1 and 7 use the day-part data, tabs 0 and 2 to 6 use the flat data, and higher
            // indices rebind nothing.
            if (selectedTabIndex == 1 || selectedTabIndex == 7)
            {
                if (_dayPartData != null)
                {
                    AssignDayPartDataValues(_dayPartData, _useDelta);
                }
            }
            else if (selectedTabIndex <= 6)
            {
                if (_data != null)
                {
                    this.AssignDataValues(_data, _useDelta);
                }
            }

            // Within this range only tabs 2 and 3 map to a grid control, so only those get the
            // Loaded hook. Example: moving from tab 2 to tab 3 returns the weekly grid's scroll
            // bar, binds the channel grid with _data and hooks its Loaded event.
            if (selectedTabIndex > 1 && selectedTabIndex <= 6)
            {
                UserControl? userControl = GetUserControlByTabIndex(selectedTabIndex);

                if (userControl != null)
                {
                    userControl.Loaded += GridUserControl_Loaded;
                }
            }
        }

        /// <summary>
        /// Uses the current selectedTabIndex, not the sender, to pick which scroll bar to move.
        /// </summary>
        private void GridUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollBar? gridScrollBar = GetGridScrollBar(selectedTabIndex);

            if (gridScrollBar != null)
            {
                SetScrollBarContentPresenter(gridScrollBar);
            }
        }

        private UserControl? GetUserControlByTabIndex(int tabIndex)
        {
            switch (tabIndex)
            {
                case 0: return sumGrid;
                case 1: return dpOverviewGrid;
                case 2: return weeklyGrid;
                case 3: return cgGrid;
                default: return null;
            }
        }

        /// <summary>
        /// Tab 2 takes the first ScrollViewer inside the weekly grid's DataGrid and then the first
        /// ScrollBar inside that viewer; tab 3 takes the named horizontal scroll bar part from its
        /// header ScrollViewer's template. Any exception yields null, which leaves the scroll bar
        /// where it is.
        /// </summary>
        private ScrollBar? GetGridScrollBar(int tabIndex)
        {
            if (tabIndex > 7)
                return null;

            try
            {
                switch (tabIndex)
                {
                    case 2:                        
                        var scrollView = VisualTreeTraversalHelper.FindVisualChild<ScrollViewer>(weeklyGrid.dgGrid);
                        return scrollView != null ? VisualTreeTraversalHelper.FindVisualChild<ScrollBar>(scrollView) : null;

                    case 3:
                        return cgGrid.svTopHeaders.Template.FindName("PART_HorizontalScrollBar", cgGrid.svTopHeaders) as ScrollBar;
                }
            }
            catch
            {
                return null;
            }
           
            return null;
        }

        /// <summary>
        /// A WPF element can have only one visual parent, so the bar is removed from its panel
        /// before being placed in the shared presenter, and that panel is recorded under the
        /// current tab index.
        /// </summary>
        private void SetScrollBarContentPresenter(ScrollBar scrollBar)
        {
            Panel? currentPanel = VisualTreeHelper.GetParent(scrollBar) as Panel;
            if (currentPanel != null)
            {
                currentPanel.Children.Remove(scrollBar);

                tabIndexScrollBarPanel[selectedTabIndex] = currentPanel;
            }

            scrollbarPresenter.Content = scrollBar;
        }

        /// <summary>
        /// The bar is restored only when a panel was recorded for the current tab; the entry is
        /// then removed so the next visit records it again.
        /// </summary>
        private void RemoveScrollBarFromContent()
        {
            var scrollBar = scrollbarPresenter.Content as ScrollBar;

            if (scrollBar != null && tabIndexScrollBarPanel.TryGetValue(selectedTabIndex, out Panel panel))
            {
                scrollbarPresenter.Content = null;

                panel.Children.Add(scrollBar);

                tabIndexScrollBarPanel.Remove(selectedTabIndex);
            }
        }

        /// <summary>
        /// checkedList must hold at least five entries; indices 0 to 4 select the Summary, Day Part
        /// Overview, Spots By Period, Channel Goals and Reach sheets, added in that order. Only the
        /// active tab's grid is kept current, so each other selected grid is first bound with the
        /// cached data, and it stays bound afterwards.
        /// </summary>
        public void PopulateWorksheets(ExcelPackage excelPackage, bool[] checkedList, bool showAllDecimals)
        {
            if (checkedList[0])
            {
                if (selectedTabIndex != 0)
                {
                    // The summary grid takes no delta flag, matching how AssignDataValues binds
                    // it.
                    sumGrid.AssignDataValues(_data);
                    sumGrid.BindDataValues();
                }

                var worksheet0 = excelPackage.Workbook.Worksheets.Add("Summary");
                sumGrid.PopulateWorksheet(worksheet0, 1, 1, showAllDecimals);
            }

            if (checkedList[1])
            {
                if (selectedTabIndex != 1)
                {
                    dpOverviewGrid.AssignDataValues(_dayPartData, _useDelta);
                    dpOverviewGrid.BindDataValues();
                }

                var worksheet1 = excelPackage.Workbook.Worksheets.Add("Day Part Overview");
                dpOverviewGrid.PopulateWorksheet(worksheet1, 1, 1, showAllDecimals);
            }

            if (checkedList[2])
            {
                if (selectedTabIndex != 2)
                {
                    weeklyGrid.AssignDataValues(_data, _useDelta);
                    weeklyGrid.BindDataValues();
                }

                var worksheet2 = excelPackage.Workbook.Worksheets.Add("Spots By Period");
                weeklyGrid.PopulateWorksheet(worksheet2, 1, 1, showAllDecimals);
            }

            if (checkedList[3])
            {
                if (selectedTabIndex != 3)
                {
                    cgGrid.AssignDataValues(_data, _useDelta);
                    cgGrid.BindDataValues();
                }

                var worksheet3 = excelPackage.Workbook.Worksheets.Add("Channel Goals");
                cgGrid.PopulateWorksheet(worksheet3, 1, 1, showAllDecimals);
            }

            if (checkedList[4])
            {
                // The reach tab is exported as it stands, with no rebinding from the cached data.
                var worksheet4 = excelPackage.Workbook.Worksheets.Add("Reach");
                reachTabItem.PopulateWorksheet(worksheet4, 1, 1, showAllDecimals);
            }
        }
    }
}
