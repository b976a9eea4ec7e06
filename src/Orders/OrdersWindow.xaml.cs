using CampaignEditor.Helpers;
using CampaignEditor.Orders.Services;
using CampaignEditor.Orders.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using CampaignEditor.Orders.Controls;

namespace CampaignEditor.Orders
{
    /// <summary>
    /// Interaction logic for OrdersWindow.xaml
    /// </summary>
    public partial class OrdersWindow : Window
    {
        /// <summary>
        /// True only after ConfigureGuidedExportByChannels and until ConfigureStandaloneMode; while
        /// it is false, UpdateSpreadMultipleSpotsOption keeps the spread checkbox collapsed.
        /// </summary>
        private bool _isGuidedChannelExport;
        /// <summary>
        /// Read by OnClosing: while false, closing the window only hides it, so the owner must set
        /// it to true before Close really closes the window.
        /// </summary>
        public bool shouldClose = false;
        #region CONSTRUCTORS
        /// <summary>
        /// Receives one generator per channel family, plus the extraction service that is used only
        /// for the multi-spot check; all are held for the window's lifetime.
        /// </summary>
        public OrdersWindow(
            Rts1OrderGenerator rts1OrderGenerator,
            Rts2OrderGenerator rts2OrderGenerator,
            PrvaParticularChannelOrderGenerator prvaParticularChannelOrderGenerator,
            PinkParticularChannelOrderGenerator pinkParticularChannelOrderGenerator,
            PinkOrderGenerator pinkOrderGenerator,
            HappyOrderGenerator happyOrderGenerator,
            SuperstarOrderGenerator superstarOrderGenerator,
            KurirTvOrderGenerator kurirTvOrderGenerator,
            DisneyOrderGenerator disneyOrderGenerator,
            CasOrderGenerator casOrderGenerator,
            UnaTvOrderGenerator unaTvOrderGenerator,
            MediaHouseOrderExtractionService extractionService
        )
        {
            _rts1OrderGenerator = rts1OrderGenerator;
            _rts2OrderGenerator = rts2OrderGenerator;
            _prvaParticularChannelOrderGenerator = prvaParticularChannelOrderGenerator;
            _pinkParticularChannelOrderGenerator = pinkParticularChannelOrderGenerator;
            _pinkOrderGenerator = pinkOrderGenerator;
            _happyOrderGenerator = happyOrderGenerator;
            _superstarOrderGenerator = superstarOrderGenerator;
            _kurirTvOrderGenerator = kurirTvOrderGenerator;
            _disneyOrderGenerator = disneyOrderGenerator;
            _casOrderGenerator = casOrderGenerator;
            _unaTvOrderGenerator = unaTvOrderGenerator;
            _extractionService = extractionService;
            // Definitions are built first because BuildChannelCards iterates them, and
            // BuildChannelCards must run after InitializeComponent because it fills spChannels
            // from the XAML.
            _channelDefinitions = BuildChannelDefinitions();

            InitializeComponent();
            BuildChannelCards();
            // Both calls walk _channelControls, so they only take effect once the cards exist; the
            // initial range is a single day, today.
            SetCampaignDateRange(DateTime.Today, DateTime.Today);
            ConfigureStandaloneMode();
        }
        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// Restores the fully editable mode: all cards are shown, the plan format, input file and
        /// output folder become editable, pickers leave campaign-scoped mode, and the spread option
        /// is hidden and cleared. Checkbox states, text box contents and date ranges left by an
        /// earlier guided session are not touched.
        /// </summary>
        public void ConfigureStandaloneMode()
        {
            _isGuidedChannelExport = false;
            // Hidden and unchecked directly here, because GenerateChannel reads IsChecked and
            // nothing else recalculates the option when the mode changes.
            cbSpreadMultipleSpots.Visibility = Visibility.Collapsed;
            cbSpreadMultipleSpots.IsChecked = false;
            Title = "Orders";
            SetPickerMode(useCampaignScopedMode: false);
            ShowAllChannelCards();

            cbMediaplan.IsEnabled = true;
            tbInputFile.IsReadOnly = false;
            btnBrowseInput.IsEnabled = true;
            tbOutputFolder.IsReadOnly = false;
            btnBrowseOutputFolder.IsEnabled = true;
        }

        /// <summary>
        /// Switches to guided export: the plan format is forced to Listing and locked, the input
        /// file is locked, the output folder stays editable, pickers are bounded by the campaign
        /// dates, and only the given channels and groups are shown, with the given selection
        /// checked.
        /// </summary>
        public void ConfigureGuidedExportByChannels(
            string inputFilePath,
            string outputFolderPath,
            IEnumerable<string> availableChannelNames,
            IEnumerable<string> selectedChannelNames,
            IEnumerable<string> availableGroupNames,
            IEnumerable<string> selectedGroupNames,
            DateTime campaignStartDate,
            DateTime campaignEndDate
        )
        {
            // Set before SetAvailableChannels so the spread checkbox can become visible when
            // checkboxes change inside that call.
            _isGuidedChannelExport = true;
            Title = "Export By Channels";
            SetPickerMode(useCampaignScopedMode: true);
            // Selected before the combo box is disabled, because GetSelectedMediaPlanSource still
            // reads this selection during the multi-spot check and during generation.
            SelectMediaPlanSource(OrderMediaPlanSource.Listing);
            cbMediaplan.IsEnabled = false;

            // The input path is set before any channel is checked, since checking a channel
            // triggers both the name suggestion and the multi-spot scan, and both read this text.
            tbInputFile.Text = inputFilePath;
            tbInputFile.IsReadOnly = true;
            btnBrowseInput.IsEnabled = false;
            tbOutputFolder.Text = outputFolderPath;
            tbOutputFolder.IsReadOnly = false;
            btnBrowseOutputFolder.IsEnabled = true;

            SetCampaignDateRange(campaignStartDate, campaignEndDate);
            SetAvailableChannels(
                availableChannelNames: availableChannelNames,
                selectedChannelNames: selectedChannelNames,
                availableGroupNames: availableGroupNames,
                selectedGroupNames: selectedGroupNames);
            // Called again so suggested names are filled even when no checkbox changed state and
            // therefore no Checked event ran the suggestion.
            UpdateSuggestedOutputNames();
        }

        /// <summary>
        /// Shows the spread checkbox only in guided mode when at least one checked channel of the
        /// two families whose generators accept spreadMultipleSpots has a scheduled entry with more
        /// than one spot code. The family and checkbox filters run before
        /// SelectedChannelContainsMultipleSpots, and Any stops at the first match, so the input
        /// file is extracted at most once per qualifying checked channel.
        /// </summary>
        private void UpdateSpreadMultipleSpotsOption()
        {
            var hasMultiSpotChannel = _channelDefinitions
                .Where(definition =>
                    definition.Family is OrderChannelFamily.PinkParticular or OrderChannelFamily.Cas &&
                    _channelControls.TryGetValue(definition.Key, out var controlSet) &&
                    (controlSet.CheckBox.IsChecked ?? false))
                .Any(SelectedChannelContainsMultipleSpots);

            cbSpreadMultipleSpots.Visibility = _isGuidedChannelExport && hasMultiSpotChannel
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Clearing the value when hiding keeps a stale true from an earlier selection from
            // reaching GenerateChannel.
            if (cbSpreadMultipleSpots.Visibility != Visibility.Visible)
            {
                cbSpreadMultipleSpots.IsChecked = false;
            }
        }

        /// <summary>
        /// Extracts the plan for one channel key with the currently selected format, then checks
        /// every scheduled letter string of both the ungrouped and the grouped programs. A missing
        /// file or any exception during extraction yields false, so the option just stays hidden
        /// instead of raising an error while the user is still editing.
        /// </summary>
        private bool SelectedChannelContainsMultipleSpots(OrderChannelDefinition definition)
        {
            var inputFilePath = tbInputFile.Text.Trim();
            if (!File.Exists(inputFilePath))
            {
                return false;
            }

            try
            {
                var mediaPlan = _extractionService.ExtractOrderInfo(
                    inputFilePath,
                    definition.Key,
                    GetSelectedMediaPlanSource());
                // Each group's program list is flattened and appended to the ungrouped programs so
                // that both are scanned.
                var programs = mediaPlan.TvPrograms
                    .Concat(mediaPlan.GroupedTvPrograms.SelectMany(group => group.Value));
                return programs
                    .SelectMany(program => program.ScheduledLetters)
                    .Any(ContainsMultipleSpotCodes);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts characters that are neither whitespace nor one of '/', ',' or ';', and returns
        /// true when more than one remains; it counts characters, not separated codes. For example
        /// "A/B" counts 2 and returns true, "A ; " counts 1 and returns false, and "AB" also counts
        /// 2 and returns true. Null, empty or whitespace-only input returns false.
        /// </summary>
        private static bool ContainsMultipleSpotCodes(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.Count(character => !char.IsWhiteSpace(character) && character is not '/' and not ',' and not ';') > 1;
        }
        #endregion

        #region UI COMMANDS
        /// <summary>
        /// After a file is chosen, the output folder defaults to that file's directory only while
        /// the folder box is still blank; name suggestions and the spread option are then refreshed
        /// for the new file.
        /// </summary>
        private void BrowseInputFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*"
            };

            if (DialogHelper.ShowDialog(dialog, this) == true)
            {
                tbInputFile.Text = dialog.FileName;
                if (string.IsNullOrWhiteSpace(tbOutputFolder.Text))
                {
                    // GetDirectoryName returns null for a root path, hence the empty-string
                    // fallback.
                    tbOutputFolder.Text = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
                }

                UpdateSuggestedOutputNames();
                UpdateSpreadMultipleSpotsOption();
            }
        }
        /// <summary>
        /// Opens at the current output folder if it exists, otherwise at the input file's
        /// directory; the chosen path replaces the text only when the dialog returns OK.
        /// </summary>
        private void BrowseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            // The Windows Forms dialog is disposable, hence the using declaration.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the folder where generated orders should be saved.",
                InitialDirectory = Directory.Exists(tbOutputFolder.Text)
                    ? tbOutputFolder.Text
                    : Path.GetDirectoryName(tbInputFile.Text) ?? string.Empty,
                UseDescriptionForTitle = true
            };

            if (DialogHelper.ShowDialog(dialog, this) == System.Windows.Forms.DialogResult.OK)
            {
                tbOutputFolder.Text = dialog.SelectedPath;
            }
        }
        /// <summary>
        /// The button's Tag holds the channel key set in BuildChannelCards, which selects the card
        /// whose template box receives the chosen file; any other sender is ignored.
        /// </summary>
        private void BrowseChannelTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string key)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*"
            };

            if (DialogHelper.ShowDialog(dialog, this) == true && _channelControls.TryGetValue(key, out var controlSet))
            {
                controlSet.TemplateTextBox.Text = dialog.FileName;
            }
        }
        /// <summary>
        /// Shared Checked and Unchecked handler for every card checkbox: the Tag key finds the
        /// card, whose options grid is shown only while the box is checked.
        /// </summary>
        private void Channel_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox ||
                checkBox.Tag is not string key ||
                !_channelControls.TryGetValue(key, out var controlSet))
            {
                return;
            }

            controlSet.OptionsGrid.Visibility = checkBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // Suggestions are refreshed only on checking, so the card about to be used gets a
            // name; unchecking leaves every name as it is.
            if (checkBox.IsChecked == true)
            {
                UpdateSuggestedOutputNames();
            }

            // Both checking and unchecking can change whether a qualifying channel is selected, so
            // the spread option is recalculated either way.
            UpdateSpreadMultipleSpotsOption();
        }

        /// <summary>
        /// Hides rather than closes so the same instance can be shown again; see OnClosing.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
        /// <summary>
        /// Validates, creates the output folder, generates each checked channel in definition order
        /// and then offers to open the folder. Every failure, including the validation messages,
        /// ends in the catch as an error box; a throw from one channel ends the loop, so channels
        /// earlier in the list have already been generated and no summary is shown.
        /// </summary>
        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValidateRequest();
                // CreateDirectory does nothing when the folder already exists and otherwise
                // creates it together with any missing parent folders.
                Directory.CreateDirectory(tbOutputFolder.Text.Trim());

                var inputFilePath = tbInputFile.Text.Trim();
                var source = GetSelectedMediaPlanSource();
                var generatedCount = 0;

                // Iterating the definition list rather than the dictionary fixes the generation
                // order to the card order.
                foreach (var definition in _channelDefinitions)
                {
                    if (!_channelControls.TryGetValue(definition.Key, out var controlSet) ||
                        controlSet.CheckBox.IsChecked != true)
                    {
                        continue;
                    }

                    GenerateChannel(definition, controlSet, inputFilePath, source);
                    generatedCount++;
                }

                // The count covers only channels whose generator returned; exactly 1 selects the
                // fixed first message.
                if (MessageBox.Show(
                        generatedCount == 1
                            ? "1 orders file was generated successfully. Open the output folder now?"
                            : $"{generatedCount} orders files were generated successfully. Open the output folder now?",
                        "Orders",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute lets the shell open the folder path in the file explorer
                    // instead of trying to start it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = tbOutputFolder.Text.Trim(),
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Orders",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        #endregion
        #region CORE METHODS

        /// <summary>
        /// Reads the card's date, template path and output name, then calls the generator for the
        /// definition's family. Families shared by several definitions also receive definition.Key,
        /// one generator takes no date, and only two generators receive the spread flag. An
        /// unlisted family throws, which Generate_Click reports as an error.
        /// </summary>
        private void GenerateChannel(
            OrderChannelDefinition definition,
            ChannelControlSet controlSet,
            string inputFilePath,
            OrderMediaPlanSource source)
        {
            // Read before the switch for every family, so a card whose picker does not match its
            // period type throws even for a family whose generator ignores the date.
            var selectedDate = GetSelectedDate(controlSet);
            var templatePath = controlSet.TemplateTextBox.Text.Trim();
            // Normalizing here may throw for invalid characters or append the .xlsx extension; see
            // NormalizeExcelFileName.
            var outputFilePath = BuildChannelOutputPath(controlSet.OutputNameTextBox.Text);
            // False whenever the checkbox is hidden, because UpdateSpreadMultipleSpotsOption and
            // ConfigureStandaloneMode uncheck it when they collapse it.
            var spreadMultipleSpots = cbSpreadMultipleSpots.IsChecked == true;

            switch (definition.Family)
            {
                case OrderChannelFamily.Rts1:
                    _rts1OrderGenerator.GenerateMediaHouseOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                case OrderChannelFamily.Rts2:
                    _rts2OrderGenerator.GenerateMediaHouseOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                // Many definitions share this family, so definition.Key is the only argument that
                // tells them apart.
                case OrderChannelFamily.PrvaParticular:
                    _prvaParticularChannelOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        definition.Key,
                        source);
                    return;
                case OrderChannelFamily.PinkMain:
                    _pinkOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                // Same shared-family pattern as above, with the spread flag added.
                case OrderChannelFamily.PinkParticular:
                    _pinkParticularChannelOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        definition.Key,
                        source,
                        spreadMultipleSpots);
                    return;
                case OrderChannelFamily.Happy:
                    _happyOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                case OrderChannelFamily.Superstar:
                    _superstarOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                case OrderChannelFamily.KurirTv:
                    _kurirTvOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                case OrderChannelFamily.Disney:
                    _disneyOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        source);
                    return;
                case OrderChannelFamily.Cas:
                    _casOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source,
                        spreadMultipleSpots);
                    return;
                case OrderChannelFamily.UnaTv:
                    _unaTvOrderGenerator.GenerateOrder(
                        inputFilePath,
                        templatePath,
                        outputFilePath,
                        selectedDate,
                        source);
                    return;
                // Reached only if an enum member has no case here; every member currently listed
                // has one.
                default:
                    throw new InvalidOperationException($"Unsupported channel family for {definition.DisplayName}.");
            }
        }
        /// <summary>
        /// Checks, in order, the plan format, the input file, the output folder, that at least one
        /// channel is checked, and each checked channel's template and output name. The first
        /// failing check throws an InvalidOperationException whose message is shown to the user,
        /// and output name characters are checked later, during generation.
        /// </summary>
        private void ValidateRequest()
        {
            if (cbMediaplan.SelectedItem == null)
            {
                throw new InvalidOperationException("Please choose the media plan format.");
            }

            if (string.IsNullOrWhiteSpace(tbInputFile.Text) || !File.Exists(tbInputFile.Text))
            {
                throw new InvalidOperationException("Please choose a valid input Excel file.");
            }

            if (string.IsNullOrWhiteSpace(tbOutputFolder.Text))
            {
                throw new InvalidOperationException("Please choose the folder where the generated files should be saved.");
            }

            if (!HasSelectedChannels())
            {
                throw new InvalidOperationException("Please select at least one channel.");
            }

            foreach (var definition in _channelDefinitions)
            {
                ValidateSelectedChannel(definition);
            }
        }
        /// <summary>
        /// Maps the selected ComboBoxItem's content text to a source with an exact, case-sensitive
        /// match; no selection or a non-ComboBoxItem selection gives null and reaches the throw.
        /// </summary>
        private OrderMediaPlanSource GetSelectedMediaPlanSource()
        {
            var selectedItem = ((cbMediaplan.SelectedItem as ComboBoxItem)?.Content)?.ToString();

            return selectedItem switch
            {
                "LISTING" => OrderMediaPlanSource.Listing,
                "MEDIAHOUSE" => OrderMediaPlanSource.MediaHouse,
                "DALVETRA" => OrderMediaPlanSource.Dalvetra,
                "RALVOVAN" => OrderMediaPlanSource.RalvoVan,
                _ => throw new InvalidOperationException("Unsupported media plan format.")
            };
        }

        /// <summary>
        /// Reverse of GetSelectedMediaPlanSource: selects the item whose content matches, ignoring
        /// case. If no item matches, the current selection is left unchanged without an error. The
        /// foreach casts every item to ComboBoxItem, so an item of any other type throws
        /// InvalidCastException.
        /// </summary>
        private void SelectMediaPlanSource(OrderMediaPlanSource source)
        {
            var expectedValue = source switch
            {
                OrderMediaPlanSource.Listing => "LISTING",
                OrderMediaPlanSource.MediaHouse => "MEDIAHOUSE",
                OrderMediaPlanSource.Dalvetra => "DALVETRA",
                OrderMediaPlanSource.RalvoVan => "RALVOVAN",
                _ => throw new InvalidOperationException("Unsupported media plan format.")
            };

            foreach (ComboBoxItem item in cbMediaplan.Items)
            {
                if (string.Equals(item.Content?.ToString(), expectedValue, StringComparison.OrdinalIgnoreCase))
                {
                    cbMediaplan.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Passes the mode to every card's picker according to its runtime type; a picker of any
        /// other type is skipped.
        /// </summary>
        private void SetPickerMode(bool useCampaignScopedMode)
        {
            foreach (var controlSet in _channelControls.Values)
            {
                switch (controlSet.Picker)
                {
                    case MonthPicker monthPicker:
                        monthPicker.SetCampaignScopedMode(useCampaignScopedMode);
                        break;
                    case WeekPicker weekPicker:
                        weekPicker.SetCampaignScopedMode(useCampaignScopedMode);
                        break;
                }
            }
        }
        /// <summary>
        /// Gives every picker the campaign bounds, but only where the card's period type and picker
        /// type agree, which BuildChannelCards ensures. It is public so callers can change the
        /// range without reconfiguring the window, and it does nothing before the cards exist
        /// because the dictionary is empty until then.
        /// </summary>
        public void SetCampaignDateRange(DateTime campaignStartDate, DateTime campaignEndDate)
        {
            foreach (var controlSet in _channelControls.Values)
            {
                switch (controlSet.PeriodType)
                {
                    case OrderChannelPeriodType.Month:
                        if (controlSet.Picker is MonthPicker monthPicker)
                        {
                            monthPicker.SetCampaignDateRange(campaignStartDate, campaignEndDate);
                        }

                        break;
                    case OrderChannelPeriodType.Week:
                        if (controlSet.Picker is WeekPicker weekPicker)
                        {
                            weekPicker.SetCampaignDateRange(campaignStartDate, campaignEndDate);
                        }

                        break;
                }
            }
        }
        /// <summary>
        /// Only undoes the collapsing done by SetAvailableChannels; checkbox states are untouched.
        /// </summary>
        private void ShowAllChannelCards()
        {
            foreach (var controlSet in _channelControls.Values)
            {
                controlSet.CardBorder.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Maps every channel and group name to definition keys and uses them to decide which cards
        /// are visible and checked. An empty available set means no filter, so every card is shown.
        /// Hidden cards are always unchecked, and a visible card is checked exactly when its key is
        /// in the selected set, so an earlier selection is replaced, not merged. Group lists are
        /// optional and add to the same two sets.
        /// </summary>
        public void SetAvailableChannels(
            IEnumerable<string> availableChannelNames,
            IEnumerable<string> selectedChannelNames,
            IEnumerable<string> availableGroupNames = null,
            IEnumerable<string> selectedGroupNames = null)
        {
            // Both sets ignore case and absorb the duplicates that MapChannelNameToDefinitionKeys
            // can yield when a name matches both a key and an alias.
            var availableKeys = new HashSet<string>(
                availableChannelNames.SelectMany(MapChannelNameToDefinitionKeys),
                StringComparer.OrdinalIgnoreCase);
            var selectedKeys = new HashSet<string>(
                selectedChannelNames.SelectMany(MapChannelNameToDefinitionKeys),
                StringComparer.OrdinalIgnoreCase);

            if (availableGroupNames != null)
            {
                foreach (var key in availableGroupNames.SelectMany(MapChannelNameToDefinitionKeys))
                {
                    availableKeys.Add(key);
                }
            }

            if (selectedGroupNames != null)
            {
                foreach (var key in selectedGroupNames.SelectMany(MapChannelNameToDefinitionKeys))
                {
                    selectedKeys.Add(key);
                }
            }

            // If every available name maps to no key, the count is 0 and all cards stay visible
            // instead of all being hidden.
            var hasAvailableFilter = availableKeys.Count > 0;
            foreach (var definition in _channelDefinitions)
            {
                if (!_channelControls.TryGetValue(definition.Key, out var controlSet))
                {
                    continue;
                }

                var canSelect = !hasAvailableFilter || availableKeys.Contains(definition.Key);
                controlSet.CardBorder.Visibility = canSelect ? Visibility.Visible : Visibility.Collapsed;

                if (!canSelect)
                {
                    // Unchecked is raised only if the box was checked; Channel_CheckedChanged then
                    // collapses the options grid.
                    controlSet.CheckBox.IsChecked = false;
                    continue;
                }

                var isSelected = selectedKeys.Contains(definition.Key);
                // Setting IsChecked raises Checked or Unchecked only when the value changes, which
                // reruns the suggestion and multi-spot handlers; the options grid is also set
                // directly so it is correct when no event fires.
                controlSet.CheckBox.IsChecked = isSelected;
                controlSet.OptionsGrid.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }

            // This final recalculation covers the case where no checkbox changed, so no handler
            // ran.
            UpdateSpreadMultipleSpotsOption();
        }
        /// <summary>
        /// Clears and rebuilds one bordered card per definition in list order: a bold checkbox and
        /// a collapsed options grid holding the picker, a template path with a browse button, and
        /// an output name. The checkbox and the button both carry the channel key in Tag so the
        /// shared handlers can find the card, and each card's controls are stored under that key.
        /// </summary>
        private void BuildChannelCards()
        {
            spChannels.Children.Clear();
            _channelControls.Clear();

            foreach (var definition in _channelDefinitions)
            {
                var cardBorder = new Border
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    Padding = new Thickness(12),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8)
                };

                // The brush comes from an application resource when one is found; otherwise
                // BorderBrush stays unset and the one-pixel border is not drawn.
                if (TryFindResource("AppBorderBrush") is Brush borderBrush)
                {
                    cardBorder.BorderBrush = borderBrush;
                }

                var contentStack = new StackPanel();
                cardBorder.Child = contentStack;

                var checkBox = new CheckBox
                {
                    Tag = definition.Key,
                    Content = definition.DisplayName,
                    FontWeight = FontWeights.SemiBold
                };
                checkBox.Checked += Channel_CheckedChanged;
                checkBox.Unchecked += Channel_CheckedChanged;
                contentStack.Children.Add(checkBox);

                var optionsGrid = new Grid
                {
                    Margin = new Thickness(22, 12, 0, 0),
                    Visibility = Visibility.Collapsed
                };

                // Three columns: a 160-pixel label column, a star column for the picker and text
                // boxes, and an auto column for the browse button. Rows 0, 2 and 4 hold content,
                // and rows 1 and 3 are 10-pixel spacers.
                optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                optionsGrid.ColumnDefinitions.Add(new ColumnDefinition());
                optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                optionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                optionsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
                optionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                optionsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
                optionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                AddLabel(optionsGrid, definition.PeriodType == OrderChannelPeriodType.Month ? "Month" : "Week", 0, 0);

                // The picker type follows the period type, and GetSelectedDate, SetPickerMode and
                // SetCampaignDateRange all rely on that pairing.
                FrameworkElement picker = definition.PeriodType switch
                {
                    OrderChannelPeriodType.Month => new MonthPicker(),
                    OrderChannelPeriodType.Week => new WeekPicker(),
                    _ => throw new InvalidOperationException("Unknown picker type.")
                };
                Grid.SetRow(picker, 0);
                Grid.SetColumn(picker, 1);
                // Spans the text and button columns, since the picker row has no button.
                Grid.SetColumnSpan(picker, 2);
                optionsGrid.Children.Add(picker);

                AddLabel(optionsGrid, "Template file", 2, 0);
                var templateTextBox = new TextBox
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(templateTextBox, 2);
                Grid.SetColumn(templateTextBox, 1);
                optionsGrid.Children.Add(templateTextBox);

                var templateBrowseButton = new Button
                {
                    Tag = definition.Key,
                    Content = "Browse...",
                    Padding = new Thickness(14, 6, 14, 6)
                };
                templateBrowseButton.Click += BrowseChannelTemplate_Click;
                Grid.SetRow(templateBrowseButton, 2);
                Grid.SetColumn(templateBrowseButton, 2);
                optionsGrid.Children.Add(templateBrowseButton);

                AddLabel(optionsGrid, "Output file name", 4, 0);
                var outputNameTextBox = new TextBox
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(outputNameTextBox, 4);
                Grid.SetColumn(outputNameTextBox, 1);
                optionsGrid.Children.Add(outputNameTextBox);

                contentStack.Children.Add(optionsGrid);

                spChannels.Children.Add(cardBorder);
                // The indexer overwrites on a duplicate key (compared ignoring case), which would
                // leave the earlier card in the panel but unreachable from the handlers, so keys
                // must be unique.
                _channelControls[definition.Key] = new ChannelControlSet(
                    cardBorder,
                    checkBox,
                    optionsGrid,
                    templateTextBox,
                    outputNameTextBox,
                    picker,
                    definition.PeriodType);
            }
        }
        private static void AddLabel(Grid grid, string text, int row, int column)
        {
            var label = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
        }
        /// <summary>
        /// Suggests the input file name without its extension, an underscore, the display name and
        /// .xlsx for every card, checked or not, and does nothing while the input path is blank.
        /// For an input of plan.xlsx and a display name "X 1" the suggestion is "plan_X 1.xlsx".
        /// </summary>
        private void UpdateSuggestedOutputNames()
        {
            var inputFilePath = tbInputFile.Text.Trim();
            if (string.IsNullOrWhiteSpace(inputFilePath))
            {
                return;
            }

            var baseName = Path.GetFileNameWithoutExtension(inputFilePath);
            foreach (var definition in _channelDefinitions)
            {
                UpdateChannelOutputName(definition, baseName + "_" + definition.DisplayName + ".xlsx");
            }
        }
        /// <summary>
        /// Replaces the card's output name only when it is blank or still equals the previous
        /// suggestion (ignoring case), so a name the user typed survives later input changes; the
        /// new suggestion is recorded either way. Example: with plan.xlsx the box gets
        /// "plan_X.xlsx", and after switching to new.xlsx it becomes "new_X.xlsx", unless the user
        /// had typed "custom", which is kept while the recorded suggestion still moves to
        /// "new_X.xlsx".
        /// </summary>
        private void UpdateChannelOutputName(OrderChannelDefinition definition, string suggestedName)
        {
            if (!_channelControls.TryGetValue(definition.Key, out var controlSet))
            {
                return;
            }

            _lastSuggestedOutputNames.TryGetValue(definition.Key, out var previousSuggestedName);
            if (string.IsNullOrWhiteSpace(controlSet.OutputNameTextBox.Text) ||
                string.Equals(controlSet.OutputNameTextBox.Text, previousSuggestedName, StringComparison.OrdinalIgnoreCase))
            {
                controlSet.OutputNameTextBox.Text = suggestedName;
            }

            _lastSuggestedOutputNames[definition.Key] = suggestedName;
        }
        /// <summary>
        /// Lazily yields every definition key whose normalized key or display name equals the
        /// normalized input, then at most one more key from a fixed alias table; blank or
        /// symbol-only input yields nothing. Being an iterator, it runs only when
        /// SetAvailableChannels enumerates it. The same key can come out twice when a name matches
        /// both directly and through an alias.
        /// </summary>
        private IEnumerable<string> MapChannelNameToDefinitionKeys(string channelName)
        {
            var normalized = NormalizeChannelName(channelName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                yield break;
            }

            foreach (var definition in _channelDefinitions)
            {
                // Comparing normalized forms lets "x y", "X_Y" and "X-Y" all match a key of X_Y,
                // since each becomes XY.
                if (string.Equals(NormalizeChannelName(definition.Key), normalized, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(NormalizeChannelName(definition.DisplayName), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    yield return definition.Key;
                }
            }

            // Aliases cover spellings whose normalized form matches neither a key nor a display
            // name; each one yields a key defined in BuildChannelDefinitions.
            switch (normalized)
            {
                case "BLICTV":
                    yield return "BLIC";
                    break;
                case "CASMEDIA":
                case "CASGROUP":
                case "CASMEDIAGROUP":
                case "CASMEDIAGROUPS":
                    yield return "CAS";
                    break;
                case "DISNEYCHANNELS":
                    yield return "DISNEY";
                    break;
                case "KURIRTV":
                    yield return "KURIR_TV";
                    break;
                case "SUPERTSTARTV":
                case "SUPERSTARTV":
                    yield return "SUPERSTAR";
                    break;
                case "REDTV":
                    yield return "RED_TV";
                    break;
                case "NARODNATV":
                    yield return "NARODNA_TV";
                    break;
                case "PINKSCIFIFANTASY":
                case "PINKSCIFIANDFANTASY":
                    yield return "PINK_SCIFI_AND_FANTASY";
                    break;
                case "PINKCRIMEMYSTERY":
                case "PINKCRIMEANDMYSTERY":
                    yield return "PINK_CRIME_AND_MYSTERY";
                    break;
            }
        }
        /// <summary>
        /// Keeps only letters and digits and upper-cases them with the invariant culture; null or
        /// whitespace becomes empty. For example " Ab-1 c" becomes "AB1C".
        /// </summary>
        private static string NormalizeChannelName(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }
        /// <summary>
        /// Unchecked or unknown channels pass without a check. A checked channel needs an existing
        /// template file and a non-blank output name, and the messages include the display name so
        /// the user knows which card to fix.
        /// </summary>
        private void ValidateSelectedChannel(OrderChannelDefinition definition)
        {
            if (!_channelControls.TryGetValue(definition.Key, out var controlSet) ||
                controlSet.CheckBox.IsChecked != true)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlSet.TemplateTextBox.Text) ||
                !File.Exists(controlSet.TemplateTextBox.Text))
            {
                throw new InvalidOperationException($"Please choose the template file for {definition.DisplayName}.");
            }

            if (string.IsNullOrWhiteSpace(controlSet.OutputNameTextBox.Text))
            {
                throw new InvalidOperationException($"Please enter the output file name for {definition.DisplayName}.");
            }
        }
        /// <summary>
        /// A null IsChecked, the indeterminate state, counts as not selected.
        /// </summary>
        private bool HasSelectedChannels()
        {
            return _channelControls.Values.Any(controlSet => controlSet.CheckBox.IsChecked ?? false);
        }
        /// <summary>
        /// Returns the start of the selected month or week from the card's picker; a mismatch
        /// between period type and picker type falls through to the throw.
        /// </summary>
        private static DateTime GetSelectedDate(ChannelControlSet controlSet)
        {
            return controlSet.PeriodType switch
            {
                OrderChannelPeriodType.Month when controlSet.Picker is MonthPicker monthPicker => monthPicker.SelectedMonthStart,
                OrderChannelPeriodType.Week when controlSet.Picker is WeekPicker weekPicker => weekPicker.SelectedWeekStart,
                _ => throw new InvalidOperationException("Unable to read the selected date.")
            };
        }
        /// <summary>
        /// Combines the trimmed output folder with the checked, extension-completed file name.
        /// </summary>
        private string BuildChannelOutputPath(string fileName)
        {
            var normalizedFileName = NormalizeExcelFileName(fileName);
            return Path.Combine(tbOutputFolder.Text.Trim(), normalizedFileName);
        }
        /// <summary>
        /// Trims the name, rejects a blank result or any character from
        /// Path.GetInvalidFileNameChars, which on Windows includes both path separators, and
        /// appends .xlsx unless the name already ends with it, ignoring case. Examples: "order"
        /// becomes "order.xlsx", "Order.XLSX" is unchanged, "order.xls" becomes "order.xls.xlsx",
        /// and "a\b" throws.
        /// </summary>
        private static string NormalizeExcelFileName(string fileName)
        {
            var trimmedFileName = fileName.Trim();
            if (string.IsNullOrWhiteSpace(trimmedFileName))
            {
                throw new InvalidOperationException("Output file name cannot be empty.");
            }

            foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
            {
                if (trimmedFileName.Contains(invalidCharacter))
                {
                    throw new InvalidOperationException("Output file name contains invalid characters.");
                }
            }

            if (!trimmedFileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                trimmedFileName += ".xlsx";
            }

            return trimmedFileName;
        }
        /// <summary>
        /// List order is the card order, the generation order and the validation order. Keys must
        /// be unique and are what the Tags, both dictionaries and the alias table refer to; display
        /// names appear on the cards, in suggested file names and in error messages. Definitions
        /// that share a family differ only by key.
        /// </summary>
        private static List<OrderChannelDefinition> BuildChannelDefinitions()
        {
            return new List<OrderChannelDefinition>
            {
                new OrderChannelDefinition("RTS_1", "RTS 1", OrderChannelPeriodType.Month, OrderChannelFamily.Rts1),
                new OrderChannelDefinition("RTS_2", "RTS 2", OrderChannelPeriodType.Month, OrderChannelFamily.Rts2),
                new OrderChannelDefinition("PINK", "PINK", OrderChannelPeriodType.Month, OrderChannelFamily.PinkMain),
                new OrderChannelDefinition("PRVA", "PRVA", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("PRVA_WORLD", "PRVA World", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("PRVA_PLUS", "PRVA Plus", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("B92", "B92", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("BLIC", "BLIC", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("DISNEY", "DISNEY", OrderChannelPeriodType.Month, OrderChannelFamily.Disney),
                new OrderChannelDefinition("PRVA_MAX", "PRVA Max", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("PRVA_KICK", "PRVA Kick", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("PRVA_FILES", "PRVA Files", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("PRVA_LIFE", "PRVA Life", OrderChannelPeriodType.Week, OrderChannelFamily.PrvaParticular),
                new OrderChannelDefinition("PINK_COMEDY", "PINK Comedy", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_ACTION", "PINK Action", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_2", "PINK 2", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_3", "PINK 3", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_MOVIES", "PINK Movies", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_PREMIUM", "PINK Premium", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_FILM", "PINK Film", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_THRILLER", "PINK Thriller", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_SERIJE", "PINK Serije", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("RED_TV", "RED TV", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("NARODNA_TV", "Narodna TV", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_SCIFI_AND_FANTASY", "PINK Sci-Fi & Fantasy", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_ROMANCE", "PINK Romance", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_WESTERN", "PINK Western", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_HORROR", "PINK Horror", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("PINK_CRIME_AND_MYSTERY", "PINK Crime & Mystery", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("VESTI", "VESTI", OrderChannelPeriodType.Month, OrderChannelFamily.PinkParticular),
                new OrderChannelDefinition("HAPPY", "HAPPY", OrderChannelPeriodType.Month, OrderChannelFamily.Happy),
                new OrderChannelDefinition("SUPERSTAR", "SUPERSTAR", OrderChannelPeriodType.Month, OrderChannelFamily.Superstar),
                new OrderChannelDefinition("CAS", "CAS", OrderChannelPeriodType.Month, OrderChannelFamily.Cas),
                new OrderChannelDefinition("KURIR_TV", "KURIR TV", OrderChannelPeriodType.Month, OrderChannelFamily.KurirTv),
                new OrderChannelDefinition("UNA_TV", "UNA TV", OrderChannelPeriodType.Month, OrderChannelFamily.UnaTv)
            };
        }
        #endregion

        #region CLOSE WINDOW LOGIC
        /// <summary>
        /// Unless shouldClose is true, closing is cancelled and the window is hidden, so the same
        /// instance and all its state survive for the next Show.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!shouldClose)
            {
                e.Cancel = true;
                Hide();
            }
        }
        #endregion

        #region FIELDS
        /// <summary>
        /// One generator per family; GenerateChannel picks among them by OrderChannelFamily.
        /// </summary>
        private readonly Rts1OrderGenerator _rts1OrderGenerator;
        private readonly Rts2OrderGenerator _rts2OrderGenerator;
        private readonly PrvaParticularChannelOrderGenerator _prvaParticularChannelOrderGenerator;
        private readonly PinkParticularChannelOrderGenerator _pinkParticularChannelOrderGenerator;
        private readonly PinkOrderGenerator _pinkOrderGenerator;
        private readonly HappyOrderGenerator _happyOrderGenerator;
        private readonly SuperstarOrderGenerator _superstarOrderGenerator;
        private readonly KurirTvOrderGenerator _kurirTvOrderGenerator;
        private readonly DisneyOrderGenerator _disneyOrderGenerator;
        private readonly CasOrderGenerator _casOrderGenerator;
        private readonly UnaTvOrderGenerator _unaTvOrderGenerator;
        private readonly List<OrderChannelDefinition> _channelDefinitions;
        /// <summary>
        /// Used only by SelectedChannelContainsMultipleSpots to read the plan before generation.
        /// </summary>
        private readonly MediaHouseOrderExtractionService _extractionService;
        /// <summary>
        /// Channel key to the last name suggested for that card, which lets UpdateChannelOutputName
        /// tell an untouched suggestion from a user edit.
        /// </summary>
        private readonly Dictionary<string, string> _lastSuggestedOutputNames = new();
        /// <summary>
        /// Channel key to the card's controls, filled by BuildChannelCards; the case-insensitive
        /// comparer lets keys from a Tag or from name mapping match regardless of case.
        /// </summary>
        private readonly Dictionary<string, ChannelControlSet> _channelControls = new(StringComparer.OrdinalIgnoreCase);
        #endregion FIELDS

        #region NESTED TYPES
        /// <summary>
        /// Key identifies the channel in Tags, dictionaries and the calls to shared-family
        /// generators; DisplayName is shown to the user; PeriodType chooses the picker and Family
        /// chooses the generator.
        /// </summary>
        private sealed record OrderChannelDefinition(
            string Key,
            string DisplayName,
            OrderChannelPeriodType PeriodType,
            OrderChannelFamily Family);

        /// <summary>
        /// Month cards get a MonthPicker and Week cards a WeekPicker.
        /// </summary>
        private enum OrderChannelPeriodType
        {
            Month,
            Week
        }

        /// <summary>
        /// Each member maps to exactly one generator call in GenerateChannel, and several
        /// definitions may share one member.
        /// </summary>
        private enum OrderChannelFamily
        {
            Rts1,
            Rts2,
            PrvaParticular,
            PinkMain,
            PinkParticular,
            Happy,
            Superstar,
            KurirTv,
            Disney,
            Cas,
            UnaTv
        }

        /// <summary>
        /// Holds the controls of one card so the handlers and generation can reach them by key.
        /// Picker is stored as FrameworkElement with PeriodType beside it, and readers check both
        /// before casting.
        /// </summary>
        private sealed class ChannelControlSet
        {
            public ChannelControlSet(
                Border cardBorder,
                CheckBox checkBox,
                Grid optionsGrid,
                TextBox templateTextBox,
                TextBox outputNameTextBox,
                FrameworkElement picker,
                OrderChannelPeriodType periodType)
            {
                CardBorder = cardBorder;
                CheckBox = checkBox;
                OptionsGrid = optionsGrid;
                TemplateTextBox = templateTextBox;
                OutputNameTextBox = outputNameTextBox;
                Picker = picker;
                PeriodType = periodType;
            }

            public Border CardBorder { get; }
            public CheckBox CheckBox { get; }
            public Grid OptionsGrid { get; }
            public TextBox TemplateTextBox { get; }
            public TextBox OutputNameTextBox { get; }
            public FrameworkElement Picker { get; }
            public OrderChannelPeriodType PeriodType { get; }
        }
        #endregion
    }
}
