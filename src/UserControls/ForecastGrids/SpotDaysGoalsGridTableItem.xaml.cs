/*
 * Shows spot goals in a WPF data grid, with one row per date and spot and three columns
 * (insertions, GRP, budget) for each channel. AddChannel registers a channel and fixes its block
 * of columns. BindDataValues builds the rows once from the nested channel, date and spot data, and
 * later calls only update goals that differ. Show and hide requests made before the grid's first
 * Loaded event are recorded in a set and applied when that event fires. Rows hold goals in a
 * dictionary keyed by each channel's registration index, which the column bindings address.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using CampaignEditor.Helpers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Data;
using System.Collections.Generic;
using System.Windows.Media;
using System;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// Interaction logic for SpotDaysGoalsGridTableItem.xaml
    /// </summary>
    public partial class SpotDaysGoalsGridTableItem : UserControl
    {
        /// <summary>
        /// Next channel index to hand out; it is also the binding key and, multiplied by three, the
        /// channel's first column.
        /// </summary>
        private int channelsCounter = 0;
        /// <summary>
        /// Set by the first Loaded event; until then ShowChannel and HideChannel only record
        /// requests.
        /// </summary>
        private bool firstTimeLoaded = false;

        /// <summary>
        /// Adding the same channel again creates new columns and points the map at the new block.
        /// </summary>
        private Dictionary<ChannelDTO, int> channelsIndex = new Dictionary<ChannelDTO, int>();
        private ObservableRangeCollection<SpotDaysGoalsRowEntity> bindingData = new ObservableRangeCollection<SpotDaysGoalsRowEntity>();
        private HashSet<ChannelDTO> visibleChannelsBeforeLoading = new HashSet<ChannelDTO>();

        public SpotDaysGoalsGridTableItem()
        {
            InitializeComponent();
            ApplyCellStyle(dataGrid);
        }
        public void AddChannel(ChannelDTO channel)
        {
            // The index is built into the binding path, so rows must store this channel's goals
            // under the same key.
            var insertationsColumn = new DataGridTextColumn()
            {
                Header = "INS",
                Binding = new Binding($"ChannelSpotGoals[{channelsCounter}].Insertations")
            };
            var grpColumn = new DataGridTextColumn()
            {
                Header = "GRP",
                Binding = new Binding($"ChannelSpotGoals[{channelsCounter}].Grp")
                {
                    StringFormat = "N2"
                }
            };
            var budgetColumn = new DataGridTextColumn()
            {
                Header = "BUD",
                Binding = new Binding($"ChannelSpotGoals[{channelsCounter}].Budget")
                {
                    StringFormat = "N2"
                }
            };
            dataGrid.Columns.Add(insertationsColumn);
            dataGrid.Columns.Add(grpColumn);
            dataGrid.Columns.Add(budgetColumn);
            channelsIndex[channel] = channelsCounter++;
        }
        public void ShowChannel(ChannelDTO channel)
        {
            if(!firstTimeLoaded)
            {
                visibleChannelsBeforeLoading.Add(channel);
                return;
            }
            if (!channelsIndex.ContainsKey(channel) || !firstTimeLoaded)
                return;

            // Example: the third channel added has index 2, so columns 6, 7 and 8 change.
            var firstColumnIndex = channelsIndex[channel] * 3;
            for (int i = 0; i < 3; i++)
                dataGrid.Columns[firstColumnIndex+i].Visibility = Visibility.Visible;
        }
        public void HideChannel(ChannelDTO channel)
        {
            if (!firstTimeLoaded)
            {
                visibleChannelsBeforeLoading.Remove(channel);
                return;
            }
            if (!channelsIndex.ContainsKey(channel) || !firstTimeLoaded)
                return;

            var firstColumnIndex = channelsIndex[channel] * 3;
            for (int i = 0; i < 3; i++)
                dataGrid.Columns[firstColumnIndex + i].Visibility = Visibility.Collapsed;
        }
        public void BindDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data, IEnumerable<ChannelDTO> selectedChannels)
        {
            // Rows are built and bound only on the first call; later calls update the existing
            // rows in place.
            if (bindingData.Count() == 0)
            {
                InitializeDataForBinding(data);
                dataGrid.ItemsSource = bindingData;
            }
            TransformData(data, selectedChannels);
        }
        private void InitializeDataForBinding(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data)
        {
            var dates = data.Values.SelectMany(d => d.Keys).Distinct().OrderBy(d => d).ToList();
            // Spots come from the first date of the first channel, so the data must not be empty,
            // because First throws on an empty sequence.
            var spots = data.Values.Select(kv => kv.Values.First()).First().Keys.Distinct();

            // Rows are added date by date, with spots in order within each date; TransformData
            // relies on this order to find a row by position.
            foreach(var date in dates)
            {
                foreach(var spot in spots)
                {
                    var rowEntity = new SpotDaysGoalsRowEntity { Date = date, Spot = spot };
                    foreach (var (channel, ind) in channelsIndex.OrderBy(c => c.Value))
                    {
                        // A channel that lacks this date or spot gets no key here, so its cells
                        // bind to nothing.
                        if (data.TryGetValue(channel, out var days) && days.TryGetValue(date, out var spotGoals) && spotGoals.TryGetValue(spot, out var goals))
                            rowEntity.ChannelSpotGoals[ind] = goals;
                    }
                    bindingData.Add(rowEntity);
                }
            }
        }
        public void TransformData(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data, IEnumerable<ChannelDTO> selectedChannels)
        {
            var dates = data.Values.SelectMany(d => d.Keys).Distinct().OrderBy(d => d).ToList();
            var spots = data.Values.Select(kv => kv.Values.First()).First().Keys.Distinct();

            var dateIndex = 0;
            foreach (var date in dates)
            {
                var spotIndex = 0;
                foreach (var spot in spots)
                {
                    foreach (var (channel, ind) in channelsIndex.Where(ci => selectedChannels.Contains(ci.Key)).OrderBy(c => c.Value))
                        if(!SpotGoals.AreEqualSpotGoals(bindingData[dateIndex * spots.Count() + spotIndex].ChannelSpotGoals[ind], data[channel][date][spot]))
                        {
                            // The existing goals object is updated rather than replaced, so lists
                            // returned by GetChannelColumn still refer to the same objects.
                            bindingData[dateIndex * spots.Count() + spotIndex].ChannelSpotGoals[ind].UpdateSpotGoal(data[channel][date][spot]);
                        }
                    spotIndex++;
                }
                dateIndex++;
            }
        }
        private void ApplyCellStyle(DataGrid dataGrid)
        {
            var cellStyle = new Style(typeof(DataGridCell));

            var trigger = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true
            };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.LightBlue));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));

            cellStyle.Triggers.Add(trigger);

            // Keyed by type, the style applies to every cell of this grid, giving selected cells a
            // light blue background and black text.
            dataGrid.Resources.Add(typeof(DataGridCell), cellStyle);
        }

        public List<SpotGoals> GetChannelColumn(ChannelDTO channel)
        {
            // Returns the channel's goals in row order; the dictionary lookup throws if the
            // channel was never added.
            return bindingData.Select(bd => bd.ChannelSpotGoals[channelsIndex[channel]]).ToList();
        }

        public void ChangeHorizontalOffset(double offset)
        {
            svTable.ScrollToHorizontalOffset(offset);
        }

        private void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, but visibility is set up only on the first time.
            if (firstTimeLoaded)
                return;
            firstTimeLoaded = true;

            // Collapses every column, then reopens the channels shown before loading;
            // firstTimeLoaded is already true, so ShowChannel acts directly.
            foreach (var column in dataGrid.Columns)
                column.Visibility = Visibility.Collapsed;
            foreach(var channel in visibleChannelsBeforeLoading)
            {
                ShowChannel(channel);
                visibleChannelsBeforeLoading.Remove(channel);
            }
        }
    }

    /// <summary>
    /// One grid row: a date and a spot plus each channel's goals, keyed by the channel's index in
    /// channelsIndex.
    /// </summary>
    public class SpotDaysGoalsRowEntity : INotifyPropertyChanged
    {
        public DateOnly Date { get; set; }

        public SpotDTO Spot { get; set; }

        public Dictionary<int, SpotGoals> ChannelSpotGoals { get; set; } = new Dictionary<int, SpotGoals>();

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
