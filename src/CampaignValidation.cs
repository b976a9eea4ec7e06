/*
 * Builds one row per channel that puts the airings planned in the given tuples next to the
 * realized airings, and shows those rows in a read-only DataGrid it owns. Realized rows are loaded
 * by campaign id and cached in Realized until a reload is asked for. Selecting channels, or whole
 * groups, narrows the rows; before any selection, every channel in ForecastData.Channels appears.
 * Each change handler reloads the realized rows and rebuilds the grid, and the page methods swap
 * the presenter between a loading text and the grid.
 */
using CampaignEditor.Converters;
using CampaignEditor.Helpers;
using CampaignEditor.UserControls.ForecastGrids;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.PricelistDTO;
using Database.Entities;
using Database.Repositories;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CampaignEditor
{
    /// <summary>
    /// The validation part of a campaign: the airings planned in the latest sent version next to
    /// the airings realized (mediaplanrealized rows, keyed by the channel's chrdsid), per selected
    /// channel.
    /// </summary>
    public class CampaignValidation
    {
        /// <summary>
        /// Rows are rebuilt on every change rather than edited. Difference is positive when more
        /// airings were realized than planned: 12 planned and 15 realized give 3.
        /// </summary>
        public class ValidationRow
        {
            public string Channel { get; init; } = "";
            public int Planned { get; init; }
            public int Realized { get; init; }
            public int Difference => Realized - Planned;
            // The plan as ValueComparisonConverter takes it (text); not a column of its own.
            public string PlannedText => Planned.ToString();
        }

        private readonly IMediaPlanRealizedRepository _mediaPlanRealizedRepository;
        /// <summary>
        /// Shared, not copied: Campaign, Channels and the group map are read on each call, so
        /// changes made through this instance show up the next time rows are built.
        /// </summary>
        private readonly MediaPlanForecastData _forecastData;
        /// <summary>
        /// Its columns are generated from the properties of ValidationRow.
        /// </summary>
        private readonly DataGrid _dgValidation = new DataGrid { IsReadOnly = true };
        private readonly TextBlock _loading = new TextBlock { Text = "Loading..." };
        private ContentPresenter? _presenter;
        /// <summary>
        /// Stores the collection passed in, not a copy, so later changes to it are counted the next
        /// time rows are built.
        /// </summary>
        private IEnumerable<MediaPlanTuple> _planned = Enumerable.Empty<MediaPlanTuple>();
        // Null until a channel or group is selected: then every channel of the forecast is shown.
        private List<ChannelDTO>? _selectedChannels;

        public ObservableRangeCollection<MediaPlanRealized> Realized { get; } = new ObservableRangeCollection<MediaPlanRealized>();

        public CampaignValidation(IMediaPlanRealizedRepository mediaPlanRealizedRepository, MediaPlanForecastData forecastData, ContentPresenter presenter)
        {
            _mediaPlanRealizedRepository = mediaPlanRealizedRepository;
            _forecastData = forecastData;
            _presenter = presenter;
            // Realized airings show green once they reach the plan, red below it.
            _dgValidation.AutoGeneratingColumn += (sender, e) =>
            {
                e.Cancel = e.PropertyName == nameof(ValidationRow.PlannedText);
                // Only the Realized column gets this style; the converter receives the realized
                // count first and the plan as text second.
                if (e.PropertyName == nameof(ValidationRow.Realized))
                    ((DataGridTextColumn)e.Column).ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, new MultiBinding
                    {
                        Converter = new ValueComparisonConverter(),
                        Bindings = { new Binding(nameof(ValidationRow.Realized)), new Binding(nameof(ValidationRow.PlannedText)) }
                    }) } };
            };
        }

        /// <summary>
        /// Takes the planned tuples and rebuilds the rows right away, without touching the realized
        /// cache.
        /// </summary>
        public async Task AddPlanned(ObservableRangeCollection<MediaPlanTuple> allMpTuples)
        {
            _planned = allMpTuples;
            ShowRows();
        }

        public async Task CheckRealized(bool reload)
        {
            // Reloads only when asked or when nothing is cached; an empty result stays empty and
            // is queried again on the next call.
            if (reload || Realized.Count == 0)
                Realized.ReplaceRange(await _mediaPlanRealizedRepository.GetAllMediaPlansRealizedByCmpid(_forecastData.Campaign.cmpid));
            ShowRows();
        }

        public async Task Refresh()
        {
            await CheckRealized(true);
        }

        public async Task TargetsChanged() => await Refresh();

        public async Task PricelistChanged(PricelistDTO pricelist, bool recalculateAmrs) => await Refresh();

        public async Task ChannelsChanged(IEnumerable<int> chidsToDelete, IEnumerable<int> chidsToAdd, IEnumerable<int> chidsToUpdate)
        {
            // Deleted channels drop out of an explicit selection; with no selection, the
            // forecast's channel list decides which rows appear.
            _selectedChannels?.RemoveAll(channel => chidsToDelete.Contains(channel.chid));
            await Refresh();
        }

        public async Task DeleteBrands(IEnumerable<int> brbrands) => await Refresh();

        public void LvChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection gives an empty list, not null, so the grid then shows no rows
            // rather than every channel.
            _selectedChannels = ((ListBox)sender).SelectedItems.OfType<ChannelDTO>().ToList();
            ShowRows();
        }

        public void LvGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var groupIds = ((ListBox)sender).SelectedItems.OfType<ChannelGroupDTO>().Select(group => group.chgrid).ToHashSet();
            // A group selection replaces any channel selection. Channels with no global group
            // match only the "Other" group, whose id is -1.
            _selectedChannels = _forecastData.Channels.Where(channel => groupIds.Contains(_forecastData.GetChannelGroup(channel).chgrid)).ToList();
            ShowRows();
        }

        public void ShowLoadingPage()
        {
            if (_presenter != null)
                _presenter.Content = _loading;
        }

        public void ShowContentPage() => SetContentPresenters();

        public void SetContentPresenters()
        {
            if (_presenter != null)
                _presenter.Content = _dgValidation;
        }

        private void ShowRows()
        {
            // Planned counts the spot code characters over all terms of the channel's plans, so
            // terms "A/B" and "A" give 3. Realized rows are matched on the channel's chrdsid, not
            // its chid, and only the rows that IsCounted accepts are counted.
            _dgValidation.ItemsSource = (_selectedChannels ?? _forecastData.Channels).Select(channel => new ValidationRow
            {
                Channel = channel.chname.Trim(),
                Planned = _planned.Where(tuple => tuple.MediaPlan.chid == channel.chid)
                                  .Sum(tuple => tuple.Terms.Sum(term => MediaPlanConverter.GetTermSpotcodes(term).Count())),
                Realized = Realized.Count(realized => realized.chid == channel.chrdsid && GridsDataManipulation.IsCounted(realized))
            }).ToList();
        }
    }
}
