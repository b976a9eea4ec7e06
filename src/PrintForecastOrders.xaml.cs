/*
 * Exports a forecast workbook for a chosen date range and channel scope, and can then generate
 * order templates or hand the saved workbook to an orders window. The opener assigns the grid,
 * listing, campaign-info printer, campaign and visible tuples, then calls SetDates and
 * ConfigureOrderTemplateExportSelection. Each of these, like the template checkbox, calls
 * UpdateOrderTemplateOptions, which rebuilds the resolved template selections, sets which option
 * controls are shown and refreshes the editable per-template file names. Printing checks the
 * dates, builds the workbook in memory, and saves it into a subfolder named after the chosen file.
 * It then either writes templates into that folder or configures the orders window, and hides.
 * Closing only hides the window until shouldClose is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CampaignEditor.Helpers;
using CampaignEditor.Orders;
using CampaignEditor.Orders.Services;
using CampaignEditor.UserControls.ForecastGrids;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using OfficeOpenXml;
using Database.Entities;

namespace CampaignEditor
{
    public partial class PrintForecastOrders : Window
    {
        /// <summary>
        /// Resolves which order templates apply to the channel scope and later writes those
        /// templates from the saved workbook.
        /// </summary>
        private readonly OrderBatchGenerationService _orderBatchGenerationService;
        /// <summary>
        /// While false, OnClosing cancels the close and hides the window so it can be shown again;
        /// set it to true to let the window really close.
        /// </summary>
        public bool shouldClose = false;

        /// <summary>
        /// The grid, listing, campaign-info printer and campaign are used without null checks by
        /// BuildWorkbookBytes and btnPrint_Click, so they must be assigned before Print is pressed.
        /// </summary>
        public MediaPlanGrid mpGrid;
        public Listing listing;
        public PrintCampaignInfo printCmpInfo;
        public CampaignEditor.Helpers.ObservableRangeCollection<MediaPlanTuple> _allMediaPlans;
        public CampaignDTO _campaign;
        /// <summary>
        /// Rebuilt by UpdateOrderTemplateOptions. Each selection pairs a template definition (Key,
        /// DisplayName, PeriodType) with the channel ids it covers, and file naming, printing and
        /// generation all read it.
        /// </summary>
        private readonly List<OrderBatchGenerationService.OrderChannelSelection> _resolvedOrderSelections = new();

        /// <summary>
        /// Fallback channel scope, used whenever OrdersSelectedChannels is empty.
        /// </summary>
        public CampaignEditor.Helpers.ObservableRangeCollection<ChannelDTO> _selectedChannels = new();
        public List<string> OrdersSelectedChannelNames { get; set; } = new();
        public List<string> OrdersSelectedGroupNames { get; set; } = new();
        /// <summary>
        /// Group name per channel id. Both template resolution and the spot-spreading check look
        /// channels up here, and a channel missing from it never counts as spreadable.
        /// </summary>
        public Dictionary<int, string> OrdersSelectedGroupNamesByChannelId { get; set; } = new();
        /// <summary>
        /// Holds at most one channel per chid, keeping the first one given to
        /// ConfigureOrderTemplateExportSelection.
        /// </summary>
        public List<ChannelDTO> OrdersSelectedChannels { get; private set; } = new();

        /// <summary>
        /// When set, and templates are not being exported but selections exist, printing hands the
        /// saved workbook to this window instead of opening it.
        /// </summary>
        public OrdersWindow? OrdersWindow { get; set; }

        /// <summary>
        /// Editable output file name for one template definition, which follows a changing default
        /// until the user types a different name.
        /// </summary>
        public sealed class OrderFileNameEntry : INotifyPropertyChanged
        {
            private string _fileName = string.Empty;
            private string _defaultFileName = string.Empty;
            private bool _hasCustomName;

            public OrderFileNameEntry(string displayName)
            {
                DisplayName = displayName;
            }

            public string DisplayName { get; }

            public string FileName
            {
                get => _fileName;
                set
                {
                    var normalized = value ?? string.Empty;
                    if (_fileName == normalized)
                    {
                        return;
                    }

                    _fileName = normalized;
                    // The custom flag is recomputed on every edit. If the default is "Jan.xlsx"
                    // and the user types "Mine.xlsx", the flag becomes true and later defaults
                    // leave the name alone; typing "Jan.xlsx" back clears it again.
                    _hasCustomName = !string.Equals(_fileName, _defaultFileName, StringComparison.Ordinal);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
                }
            }

            public void UpdateDefault(string defaultFileName)
            {
                _defaultFileName = defaultFileName;
                // The new default is stored before this check, so later edits compare against it.
                // A custom name is kept as it is, and an unchanged value raises no notification.
                if (_hasCustomName || string.Equals(_fileName, defaultFileName, StringComparison.Ordinal))
                {
                    return;
                }

                _fileName = defaultFileName;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// One row of the file-name list. File is null for a channel that has no template, and
        /// CanEdit reports that.
        /// </summary>
        public sealed class OrderFileNameDisplayRow
        {
            public OrderFileNameDisplayRow(string channelName, OrderFileNameEntry? file)
            {
                ChannelName = channelName;
                File = file;
            }

            public string ChannelName { get; }

            public OrderFileNameEntry? File { get; }

            public bool CanEdit => File is not null;
        }

        /// <summary>
        /// One entry per template definition key, compared case-insensitively. A template shared by
        /// several channels therefore has one file name that every row for it edits.
        /// </summary>
        private readonly Dictionary<string, OrderFileNameEntry> _orderFileNames = new(StringComparer.OrdinalIgnoreCase);

        private void RefreshOrderFileNames()
        {
            // Does nothing until all three named controls exist.
            if (itemsOrderFileNames is null || monthPickerOrders is null || weekPickerOrders is null)
            {
                return;
            }

            // Entries whose template is no longer resolved are removed, and entries for surviving
            // keys keep any custom name.
            var activeKeys = new HashSet<string>(_resolvedOrderSelections.Select(selection => selection.Definition.Key), StringComparer.OrdinalIgnoreCase);
            foreach (var removedKey in _orderFileNames.Keys.Where(key => !activeKeys.Contains(key)).ToList())
            {
                _orderFileNames.Remove(removedKey);
            }

            foreach (var selection in _resolvedOrderSelections)
            {
                var definition = selection.Definition;
                if (!_orderFileNames.TryGetValue(definition.Key, out var entry))
                {
                    entry = new OrderFileNameEntry(definition.DisplayName);
                    _orderFileNames.Add(definition.Key, entry);
                }

                // Monthly templates take their default name from the month picker and all others
                // from the week picker.
                var periodStart = definition.PeriodType == OrderTemplatePeriodType.Month
                    ? monthPickerOrders.SelectedMonthStart
                    : weekPickerOrders.SelectedWeekStart;
                entry.UpdateDefault(OrderBatchGenerationService.BuildOutputFileName(definition, periodStart));
            }

            // Channels in the workbook scope, one per chid and sorted by name, become the rows. A
            // channel with no template gets a single row without a file entry.
            var displayRows = new List<OrderFileNameDisplayRow>();
            foreach (var channel in GetWorkbookExportChannels()
                .GroupBy(channel => channel.chid)
                .Select(group => group.First())
                .OrderBy(channel => channel.chname, StringComparer.OrdinalIgnoreCase))
            {
                var channelSelections = _resolvedOrderSelections
                    .Where(selection => selection.ChannelIds.Contains(channel.chid))
                    .ToList();
                if (channelSelections.Count == 0)
                {
                    displayRows.Add(new OrderFileNameDisplayRow(channel.chname, null));
                    continue;
                }

                foreach (var selection in channelSelections)
                {
                    // Only a channel with several templates adds the template name to its label.
                    // For example, channel "A" with templates T1 and T2 gives rows "A (T1)" and "A
                    // (T2)", while a channel with one template shows just "A".
                    var rowLabel = channelSelections.Count > 1
                        ? $"{channel.chname} ({selection.Definition.DisplayName})"
                        : channel.chname;
                    // The lookup finds an entry because the loop above added one for every
                    // resolved key.
                    displayRows.Add(new OrderFileNameDisplayRow(rowLabel, _orderFileNames[selection.Definition.Key]));
                }
            }

            itemsOrderFileNames.ItemsSource = displayRows;
        }

        private void OrderPeriodSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Queued at background priority instead of run inline, so the refresh happens after
            // the pickers finish their current selection handling and reads their updated period
            // starts.
            Dispatcher.BeginInvoke(new Action(RefreshOrderFileNames), System.Windows.Threading.DispatcherPriority.Background);
        }

        private Dictionary<string, string> GetOrderFileNamesForExport()
        {
            // Refreshed first so the names reflect the current selections and periods. Every
            // resolved key then has an entry for the dictionary built below.
            RefreshOrderFileNames();
            return OrderBatchGenerationService.ValidateOutputFileNames(_resolvedOrderSelections
                .ToDictionary(
                    selection => selection.Definition.Key,
                    selection => _orderFileNames[selection.Definition.Key].FileName,
                    StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tuples currently shown. Only those in the channel scope are printed, and the
        /// spot-spreading check also reads them.
        /// </summary>
        public List<MediaPlanTuple> visibleTuples = new List<MediaPlanTuple>();
        
        public PrintForecastOrders(OrderBatchGenerationService orderBatchGenerationService)
        {
            InitializeComponent();
            _orderBatchGenerationService = orderBatchGenerationService;
            // Both pickers are put in campaign-scoped mode before the campaign range is known.
            // SetDates supplies that range later.
            monthPickerOrders.SetCampaignScopedMode(true);
            weekPickerOrders.SetCampaignScopedMode(true);
            UpdateOrderTemplateOptions();
            // Registered with handledEventsToo set to true, so file names still refresh when the
            // picker marks SelectionChanged as handled.
            monthPickerOrders.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OrderPeriodSelectionChanged), true);
            weekPickerOrders.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OrderPeriodSelectionChanged), true);
            // Runs once the window loads, after bindings exist, so the file list is filled on
            // first display.
            Loaded += (_, _) => RefreshOrderFileNames();
        }

        /// <summary>
        /// Limits all three date pickers to the campaign's start and end dates and gives the order
        /// pickers the same range.
        /// </summary>
        public void SetDates(CampaignDTO campaign)
        {
            dpFrom.DisplayDateStart = TimeFormat.YMDStringToDateTime(campaign.cmpsdate);
            dpFrom.DisplayDateEnd = TimeFormat.YMDStringToDateTime(campaign.cmpedate);
            dpTo.DisplayDateStart = TimeFormat.YMDStringToDateTime(campaign.cmpsdate);
            dpTo.DisplayDateEnd = TimeFormat.YMDStringToDateTime(campaign.cmpedate);
            dpOneDay.DisplayDateStart = TimeFormat.YMDStringToDateTime(campaign.cmpsdate);
            dpOneDay.DisplayDateEnd = TimeFormat.YMDStringToDateTime(campaign.cmpedate);

            // If no start can be read, today is used; if no end can be read, the start is used, so
            // the pickers always get a range.
            var campaignStart = dpOneDay.DisplayDateStart ?? DateTime.Today;
            var campaignEnd = dpOneDay.DisplayDateEnd ?? campaignStart;
            monthPickerOrders.SetCampaignDateRange(campaignStart, campaignEnd);
            weekPickerOrders.SetCampaignDateRange(campaignStart, campaignEnd);
            // Template options are resolved again now that the period pickers have a range.
            UpdateOrderTemplateOptions();
        }

        public void ConfigureOrderTemplateExportSelection(
            IEnumerable<ChannelDTO>? selectedChannels,
            IDictionary<int, string>? selectedGroupNamesByChannelId)
        {
            // Null channels are dropped and duplicates by chid keep the first one.
            OrdersSelectedChannels = (selectedChannels ?? Enumerable.Empty<ChannelDTO>())
                .Where(channel => channel is not null)
                .GroupBy(channel => channel.chid)
                .Select(group => group.First())
                .ToList();

            // Names are trimmed, blank names are dropped, and duplicates differing only in case
            // are merged.
            OrdersSelectedChannelNames = OrdersSelectedChannels
                .Select(channel => channel.chname?.Trim() ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Copied into a new dictionary, so later changes to the caller's dictionary do not
            // affect this window.
            OrdersSelectedGroupNamesByChannelId = selectedGroupNamesByChannelId is not null
                ? new Dictionary<int, string>(selectedGroupNamesByChannelId)
                : new Dictionary<int, string>();

            OrdersSelectedGroupNames = OrdersSelectedGroupNamesByChannelId.Values
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty selection leaves _selectedChannels as it was, so the fallback scope still
            // applies.
            if (OrdersSelectedChannels.Count > 0)
            {
                _selectedChannels = new CampaignEditor.Helpers.ObservableRangeCollection<ChannelDTO>(OrdersSelectedChannels);
            }

            UpdateOrderTemplateOptions();
        }

        private async void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedDateRange(out var startDate, out var endDate))
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Templates are generated only when the box is checked and at least one template
                // resolved.
                var shouldGenerateTemplates = cbExportTemplates.IsChecked == true && _resolvedOrderSelections.Count > 0;
                // Names are collected and validated before the workbook is built or saved, so a
                // problem ends in the error message below and nothing is written.
                Dictionary<string, string>? outputFileNames = shouldGenerateTemplates
                    ? GetOrderFileNamesForExport()
                    : null;

                // Without template export, the orders window handed by the opener follows with the
                // export by channels on the saved workbook, when the channels have order templates.
                var shouldExportByChannels = !shouldGenerateTemplates && OrdersWindow != null && _resolvedOrderSelections.Count > 0;

                var workbookBytes = await BuildWorkbookBytes(startDate, endDate);
                // The workbook opens automatically only when no orders follow; otherwise the
                // templates folder or the orders window is opened afterwards.
                var savedExport = SaveGeneratedFileWithDialog(workbookBytes, openAfterSave: !shouldGenerateTemplates && !shouldExportByChannels);
                // Null means the dialog was cancelled or saving failed; the failure message has
                // already been shown.
                if (savedExport is null)
                {
                    return;
                }

                if (shouldGenerateTemplates)
                {
                    // Templates go into the folder that holds the saved workbook, and that folder
                    // is then opened in the shell.
                    var templatesFolder = await GenerateTemplatesFromExport(savedExport, outputFileNames);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = templatesFolder,
                        UseShellExecute = true
                    });
                }

                if (shouldExportByChannels)
                {
                    // The channel names and the group names are each passed for two parameters;
                    // the campaign bounds give the date range.
                    OrdersWindow!.ConfigureGuidedExportByChannels(
                        savedExport.FilePath,
                        savedExport.FolderPath,
                        OrdersSelectedChannelNames,
                        OrdersSelectedChannelNames,
                        OrdersSelectedGroupNames,
                        OrdersSelectedGroupNames,
                        TimeFormat.YMDStringToDateTime(_campaign.cmpsdate),
                        TimeFormat.YMDStringToDateTime(_campaign.cmpedate));
                    OrdersWindow.Show();
                    OrdersWindow.Activate();
                }

                // Hidden instead of closed so the opener can show this window again.
                Hide();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error while exporting data!\n" + ex.Message, "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the early return after a cancelled save, so the
                // wait cursor never stays.
                Mouse.OverrideCursor = null;
            }
        }

        private void cbExportTemplates_CheckedChanged(object sender, RoutedEventArgs e)
        {
            UpdateOrderTemplateOptions();
        }

        /// <summary>
        /// Validates date-range selection and returns the chosen bounds.
        /// </summary>
        /// <param name="startDate">Inclusive start date. Null means "campaign start".</param>
        /// <param name="endDate">Inclusive end date. Null means "campaign end".</param>
        /// <returns>True when the selection can be exported; otherwise false.</returns>
        /// <remarks>
        /// Trigger: invoked from the print button handler before worksheet generation.
        /// Effect: surfaces validation errors to the user and prevents invalid range requests.
        /// </remarks>
        private bool TryGetSelectedDateRange(out DateTime? startDate, out DateTime? endDate)
        {
            startDate = null;
            endDate = null;

            // If neither radio button is checked, both dates stay null and the whole campaign is
            // exported.
            if (rbRangeDays.IsChecked == true)
            {
                startDate = dpFrom.SelectedDate;
                endDate = dpTo.SelectedDate;
            }
            else if (rbOneDay.IsChecked == true)
            {
                startDate = dpOneDay.SelectedDate;
                endDate = dpOneDay.SelectedDate;
            }

            // Dates are compared only when both are set. A range with one missing picker value
            // passes and BuildWorkbookBytes fills the gap from the campaign.
            if (startDate != null && endDate != null && startDate > endDate)
            {
                System.Windows.MessageBox.Show("Start date must be before end date!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds combined worksheet output (campaign info + schema + listing) as XLSX bytes.
        /// </summary>
        /// <param name="startDate">Inclusive start date for display filtering.</param>
        /// <param name="endDate">Inclusive end date for display filtering.</param>
        /// <returns>Resulting XLSX payload as byte array for saving.</returns>
        /// <remarks>
        /// Trigger: export workflow after date range validation.
        /// Effect: creates an in-memory ExcelPackage with three sheets and converts it to bytes.
        /// </remarks>
        private async Task<byte[]> BuildWorkbookBytes(DateTime? startDate, DateTime? endDate)
        {
            var selectedChannels = GetWorkbookExportChannels();

            // Missing bounds fall back to the campaign start and end dates.
            if (startDate == null)
            {
                startDate = TimeFormat.YMDStringToDateTime(_campaign.cmpsdate);
            }

            if (endDate == null)
            {
                endDate = TimeFormat.YMDStringToDateTime(_campaign.cmpedate);
            }

            var startDDT = DateOnly.FromDateTime(startDate.Value);
            var endDDT = DateOnly.FromDateTime(endDate.Value);

            await using var memStream = new MemoryStream();

            // The package is built on memStream, and ToArray below returns that stream's contents.
            using var package = new ExcelPackage(memStream);
            var cmpInfoWs = package.Workbook.Worksheets.Add("Campaign Info");

            // The campaign-info sheet is filled for the same channel scope and date range.
            await printCmpInfo.PrintData(_campaign.cmpid, selectedChannels, cmpInfoWs, 0, 0, false, startDate,
                endDate);

            //program schema
            var filterTypeNum = rbPrintAdded.IsChecked == true ? 1 : rbPrintDeleted.IsChecked == true ? 2 : 0;
            // Only tuples whose channel is in the export scope reach the schema and listing
            // sheets.
            var selectedChannelIds = selectedChannels.Select(channel => channel.chid).ToHashSet();
            var printedTuples = visibleTuples
                .Where(tuple => selectedChannelIds.Contains(tuple.MediaPlan.chid))
                .ToList();
            // Forty-three column flags, of which only 0 to 6, 41 and 42 are set; the same flags
            // drive both the schema and listing sheets.
            bool[] columnsToPrint = new bool[43];
            for (int i = 0; i <= 6; i++)
            {
                columnsToPrint[i] = true;
            }

            columnsToPrint[41] = true;
            columnsToPrint[42] = true;

            var schemaWs = package.Workbook.Worksheets.Add("Program Schema");

            // Both sheets start writing at row 1, column 1.
            mpGrid.PopulateWorksheet(printedTuples, columnsToPrint, schemaWs, 1, 1, false, filterTypeNum, startDate,
                endDate);

            //spot listing
            var listingWs = package.Workbook.Worksheets.Add("Spot listing");

            listing.PopulateWorksheet(printedTuples, columnsToPrint, listingWs, (DateTime)startDate, (DateTime)endDate, 1, 1,
                false, filterTypeNum);

            package.SaveAs(memStream);
            return memStream.ToArray();
        }

        /// <summary>
        /// Resolves channel scope used by order-template export and workbook printing.
        /// </summary>
        /// <returns>Explicitly selected order channels when present; otherwise the selected channels.</returns>
        /// <remarks>
        /// Effect: ensures order templates and forecast export use the same channel scope.
        /// </remarks>
        private List<ChannelDTO> GetWorkbookExportChannels()
        {
            // Each branch returns a new list, so callers can change it without touching the
            // window's collections.
            if (OrdersSelectedChannels.Count > 0)
            {
                return OrdersSelectedChannels.ToList();
            }

            return _selectedChannels.ToList();
        }

        private void UpdateOrderTemplateOptions()
        {
            // The selection list is rebuilt from scratch with the same channel-scope rule as
            // GetWorkbookExportChannels.
            _resolvedOrderSelections.Clear();
            _resolvedOrderSelections.AddRange(
                _orderBatchGenerationService.ResolveSelections(
                    OrdersSelectedChannels.Count > 0 ? OrdersSelectedChannels : _selectedChannels,
                    OrdersSelectedGroupNamesByChannelId));

            var hasResolvedTemplates = _resolvedOrderSelections.Count > 0;
            var hasMonthlyTemplates = _resolvedOrderSelections.Any(selection => selection.Definition.PeriodType == OrderTemplatePeriodType.Month);
            var hasWeeklyTemplates = _resolvedOrderSelections.Any(selection => selection.Definition.PeriodType == OrderTemplatePeriodType.Week);

            cbExportTemplates.IsEnabled = hasResolvedTemplates;
            if (!hasResolvedTemplates)
            {
                // The box is cleared when no template applies, so printing cannot request
                // templates.
                cbExportTemplates.IsChecked = false;
            }

            var showTemplateOptions = hasResolvedTemplates && cbExportTemplates.IsChecked == true;
            // The period pickers are shown only for the period types present among the resolved
            // templates.
            gridOrderTemplateOptions.Visibility = showTemplateOptions ? Visibility.Visible : Visibility.Collapsed;
            gridMonthTemplateSelection.Visibility = showTemplateOptions && hasMonthlyTemplates ? Visibility.Visible : Visibility.Collapsed;
            gridWeekTemplateSelection.Visibility = showTemplateOptions && hasWeeklyTemplates ? Visibility.Visible : Visibility.Collapsed;

            // The spreading checkbox is shown only when a spreadable export exists, and enabled
            // only while template export is checked. Otherwise it is cleared, so generation never
            // receives a stale true.
            var hasSpreadableTemplateExport = hasResolvedTemplates && HasSpreadableTemplateExport();
            cbSpreadMultipleSpotsInTemplates.Visibility = hasSpreadableTemplateExport ? Visibility.Visible : Visibility.Collapsed;
            cbSpreadMultipleSpotsInTemplates.IsEnabled = hasSpreadableTemplateExport && cbExportTemplates.IsChecked == true;
            if (!hasSpreadableTemplateExport)
            {
                cbSpreadMultipleSpotsInTemplates.IsChecked = false;
            }

            // Runs last so the file-name rows match the rebuilt selections.
            RefreshOrderFileNames();
        }

        /// <summary>
        /// Generates order templates into the export folder that holds the saved workbook.
        /// </summary>
        /// <param name="savedExport">Saved workbook context returned by the save dialog method.</param>
        /// <param name="outputFileNames">Output file names keyed by template definition.</param>
        /// <returns>Folder path where generated template files are written.</returns>
        /// <remarks>
        /// Trigger: launched after workbook bytes are successfully written to disk.
        /// Effect: persists workbook and all configured order templates in one export session.
        /// </remarks>
        private async Task<string> GenerateTemplatesFromExport(SavedExportContext savedExport, IReadOnlyDictionary<string, string>? outputFileNames)
        {
            // A period start is passed only for period types present among the selections;
            // otherwise it is null.
            DateTime? monthlyPeriodStart = _resolvedOrderSelections.Any(selection => selection.Definition.PeriodType == OrderTemplatePeriodType.Month)
                ? monthPickerOrders.SelectedMonthStart
                : null;
            DateTime? weeklyPeriodStart = _resolvedOrderSelections.Any(selection => selection.Definition.PeriodType == OrderTemplatePeriodType.Week)
                ? weekPickerOrders.SelectedWeekStart
                : null;

            // The spreading option is read from its checkbox here, and custom names go with the
            // request; outputFileNames is null when names were not collected.
            await _orderBatchGenerationService.GenerateAsync(
                savedExport.FilePath,
                savedExport.FolderPath,
                _resolvedOrderSelections,
                monthlyPeriodStart,
                weeklyPeriodStart,
                cbSpreadMultipleSpotsInTemplates.IsChecked == true,
                outputFileNames);
            return savedExport.FolderPath;
        }

        /// <summary>
        /// Blank input becomes "export". Otherwise the trimmed text has each invalid file-name
        /// character replaced with '_', so "a:b" gives "a_b".
        /// </summary>
        private static string SanitizeFolderName(string value)
        {
            var safe = string.IsNullOrWhiteSpace(value) ? "export" : value.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '_');
            }

            return safe;
        }

        /// <summary>
        /// Limits the dialog to .xlsx files and adds that extension when the user types none.
        /// </summary>
        private Microsoft.Win32.SaveFileDialog CreateSaveFileDialog()
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Excel Files (*.xlsx)|*.xlsx";
            saveFileDialog.DefaultExt = "xlsx";
            return saveFileDialog;
        }

        private SavedExportContext? SaveGeneratedFileWithDialog(byte[] workbookBytes, bool openAfterSave)
        {
            var saveFileDialog = CreateSaveFileDialog();

            // Any result other than true, such as a cancel, returns null without writing.
            if (DialogHelper.ShowDialog(saveFileDialog, this) != true)
            {
                return null;
            }

            // Returns the saved paths only when saving, and opening if asked, both succeed.
            return SaveGeneratedFile(saveFileDialog.FileName, workbookBytes, openAfterSave, out var savedExport)
                ? savedExport
                : null;
        }

        private bool SaveGeneratedFile(string selectedFilePath, byte[] workbookBytes, bool openAfterSave, out SavedExportContext? savedExport)
        {
            savedExport = null;

            try
            {
                // The file goes into a new subfolder named after the chosen file, not directly
                // where the user pointed. That subfolder is created first.
                var exportContext = BuildSavedExportContext(selectedFilePath);
                Directory.CreateDirectory(exportContext.FolderPath);

                File.WriteAllBytes(exportContext.FilePath, workbookBytes);
                savedExport = exportContext;

                // When orders follow, the workbook is not opened and saving alone counts as
                // success.
                if (!openAfterSave)
                {
                    return true;
                }

                try
                {
                    // Opened through the shell so the default program for .xlsx handles it.
                    Process.Start(new ProcessStartInfo(exportContext.FilePath)
                    {
                        UseShellExecute = true
                    });
                    return true;
                }
                catch
                {
                    System.Windows.MessageBox.Show("Unable to open Excel file", "Result: ",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    // An open failure returns false even though the file was written, so
                    // SaveGeneratedFileWithDialog returns null.
                    return false;
                }
            }
            catch (IOException)
            {
                // Reached when writing fails with an IOException, for example when the target file
                // is held open.
                System.Windows.MessageBox.Show("Unable to change opened Excel file", "Result: ",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
            catch
            {
                System.Windows.MessageBox.Show("Unable to make Excel file", "Result: ", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        private bool HasSpreadableTemplateExport()
        {
            // Uses the same scope rule as GetWorkbookExportChannels.
            IEnumerable<ChannelDTO> selectedChannels = OrdersSelectedChannels.Count > 0 ? OrdersSelectedChannels : _selectedChannels;
            var supportedChannelIds = new HashSet<int>();
            foreach (var channel in selectedChannels)
            {
                // Only channels whose group name, trimmed and compared case-insensitively, is on a
                // fixed list of group names are collected.
                if (OrdersSelectedGroupNamesByChannelId.TryGetValue(channel.chid, out var groupName))
                {
                    var normalizedGroupName = groupName.Trim();
                    var isPinkCableGroup = string.Equals(normalizedGroupName, "Pink Cable", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedGroupName, "Pink Cable Group", StringComparison.OrdinalIgnoreCase);
                    var isCasGroup = string.Equals(normalizedGroupName, "CAS Media", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedGroupName, "CAS", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedGroupName, "CAS Media Group", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedGroupName, "CAS Media Groups", StringComparison.OrdinalIgnoreCase);

                    if (isPinkCableGroup || isCasGroup)
                    {
                        supportedChannelIds.Add(channel.chid);
                    }
                }
            }

            if (supportedChannelIds.Count == 0)
            {
                return false;
            }

            // True when any term of a visible tuple on such a channel has more than one spot code.
            // Null terms are passed as null and count as false.
            return visibleTuples
                .Where(tuple => supportedChannelIds.Contains(tuple.MediaPlan.chid))
                .SelectMany(tuple => tuple.Terms)
                .Any(term => ContainsMultipleSpotCodes(term?.Spotcode));
        }

        private static bool ContainsMultipleSpotCodes(string? value)
        {
            // Counts characters other than whitespace, '/', ',' and ';'. "A/B" gives 2 and returns
            // true, "A" gives 1 and returns false, and "AB" also gives 2 and returns true.
            return !string.IsNullOrWhiteSpace(value)
                && value.Count(character => !char.IsWhiteSpace(character) && character is not '/' and not ',' and not ';') > 1;
        }

        /// <summary>
        /// For "C:\Exports\Plan.xlsx" the folder is "C:\Exports\Plan" and the file
        /// "C:\Exports\Plan\Plan.xlsx". Only the folder name is sanitized; the file name is kept as
        /// chosen.
        /// </summary>
        private static SavedExportContext BuildSavedExportContext(string selectedFilePath)
        {
            var selectedDirectory = Path.GetDirectoryName(selectedFilePath) ?? string.Empty;
            var selectedFileName = Path.GetFileName(selectedFilePath);
            var selectedFileBaseName = SanitizeFolderName(Path.GetFileNameWithoutExtension(selectedFileName));
            var folderPath = Path.Combine(selectedDirectory, selectedFileBaseName);
            var filePath = Path.Combine(folderPath, selectedFileName);
            return new SavedExportContext(folderPath, filePath);
        }

        /// <summary>
        /// Folder that receives the workbook and any templates, and the full path of the workbook
        /// inside it.
        /// </summary>
        private sealed record SavedExportContext(string FolderPath, string FilePath);

        protected override void OnClosing(CancelEventArgs e)
        {
            // The close is cancelled and the window hidden, so its state and selections survive
            // until it is shown again.
            if (!shouldClose)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
