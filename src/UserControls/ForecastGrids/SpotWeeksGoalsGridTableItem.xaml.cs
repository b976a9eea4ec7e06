/*
 * Shows spot goals as a grid with one row per week and spot pair and three columns (INS, GRP, BUD)
 * per channel. Callers first add channels with AddChannel, then pass nested channel, week and spot
 * data to BindDataValues. The first call builds the rows and binds the grid. Later calls copy only
 * changed goals into the existing SpotGoals objects. Show and hide requests made before the grid's
 * first Loaded event are stored and applied once it fires, after every column has been collapsed.
 */
using CampaignEditor.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// Interaction logic for SpotWeeksGoalsGridTableItem.xaml
    /// </summary>
    public partial class SpotWeeksGoalsGridTableItem : UserControl
    {
        #region Variables
        /// <summary>
        /// Maps each added channel to its position in add order. Position k owns grid columns 3k to
        /// 3k+2 and key k in every row's ChannelSpotGoals.
        /// </summary>
        private Dictionary<Database.DTOs.ChannelDTO.ChannelDTO, int> channelsIndex = new();
        private int channelsCounter = 0;
        /// <summary>
        /// Rows are stored week first, then spot, so row weekIndex * spotCount + spotIndex is the
        /// one that TransformData finds by arithmetic.
        /// </summary>
        private ObservableRangeCollection<SpotWeeksGoalsRowEntity> bindingData = new();
        private bool firstTimeLoaded = false;
        /// <summary>
        /// Holds the channels that should be visible once the grid first loads; ShowChannel adds to
        /// it and HideChannel removes from it until then.
        /// </summary>
        private HashSet<Database.DTOs.ChannelDTO.ChannelDTO> visibleChannelsBeforeLoading = new HashSet<Database.DTOs.ChannelDTO.ChannelDTO>();
        #endregion

        #region Constructors
        public SpotWeeksGoalsGridTableItem()
        {
            InitializeComponent();
            ApplyCellStyle(dataGrid);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Binding paths use channelsCounter as the dictionary key, so the second channel added
        /// binds to ChannelSpotGoals[1]. Adding the same channel again appends three more columns
        /// and points its index at the new ones.
        /// </summary>
        public void AddChannel(Database.DTOs.ChannelDTO.ChannelDTO channel)
        {
            DataGridTextColumn insertionsColumn = new DataGridTextColumn();
            insertionsColumn.Header = $"INS";
            insertionsColumn.Binding = new Binding($"ChannelSpotGoals[{channelsCounter}].Insertations");

            DataGridTextColumn grpColumn = new DataGridTextColumn();
            grpColumn.Header = $"GRP";
            grpColumn.Binding = new Binding($"ChannelSpotGoals[{channelsCounter}].Grp") { StringFormat = "N2" };

            DataGridTextColumn budgetColumn = new DataGridTextColumn();
            budgetColumn.Header = $"BUD";
            budgetColumn.Binding = new Binding($"ChannelSpotGoals[{channelsCounter}].Budget") { StringFormat = "N2" };

            dataGrid.Columns.Add(insertionsColumn);
            dataGrid.Columns.Add(grpColumn);
            dataGrid.Columns.Add(budgetColumn);

            // Post-increment stores the current position and then advances the counter for the
            // next channel.
            channelsIndex[channel] = channelsCounter++;
        }

        /// <summary>
        /// Before the first load, only the intent is recorded, because the Loaded handler collapses
        /// every column and would undo a direct change. A channel that was never added is ignored.
        /// </summary>
        public void ShowChannel(Database.DTOs.ChannelDTO.ChannelDTO channel)
        {
            if (!firstTimeLoaded)
            {
                visibleChannelsBeforeLoading.Add(channel);
                return;
            }

            if (!channelsIndex.ContainsKey(channel) || !firstTimeLoaded) return;

            // The columns are laid out in triples from column zero in the order AddChannel
            // appended them, so channel index 2 gives columns 6, 7 and 8.
            var index = channelsIndex[channel] * 3;

            for (int i = 0; i < 3; i++)
            {
                dataGrid.Columns[index + i].Visibility = Visibility.Visible;
            }
        }
        public void HideChannel(Database.DTOs.ChannelDTO.ChannelDTO channel)
        {
            if (!firstTimeLoaded)
            {
                visibleChannelsBeforeLoading.Remove(channel);
                return;
            }

            if (!channelsIndex.ContainsKey(channel) || !firstTimeLoaded) return;

            var index = channelsIndex[channel] * 3;
            for (int i = 0; i < 3; i++)
            {
                dataGrid.Columns[index + i].Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// An empty bindingData marks the first call. Later calls keep the same row objects and
        /// ItemsSource, so only changed values are pushed into existing goals.
        /// </summary>
        public void BindDataValues(Dictionary<Database.DTOs.ChannelDTO.ChannelDTO, Dictionary<int, Dictionary<Database.DTOs.SpotDTO.SpotDTO, Database.Entities.SpotGoals>>> data, IEnumerable<Database.DTOs.ChannelDTO.ChannelDTO> selectedChannels)
        {
            if(bindingData.Count() == 0)
            {
                InitializeDataForBinding(data);
                dataGrid.ItemsSource = bindingData;
            }
            
            TransformData(data, selectedChannels);
        }
        private void InitializeDataForBinding(Dictionary<Database.DTOs.ChannelDTO.ChannelDTO, Dictionary<int, Dictionary<Database.DTOs.SpotDTO.SpotDTO, Database.Entities.SpotGoals>>> data)
        {

            // Week numbers from all channels are merged, deduplicated and sorted ascending, which
            // fixes the row order.
            var weeknums = data.Values.SelectMany(d => d.Keys).Distinct().OrderBy(d => d).ToList();
            // The spot list comes from the first week entry of the first channel. Both this method
            // and TransformData derive it the same way, so their row arithmetic matches.
            var spots = data.Values.Select(kv => kv.Values.First()).First().Keys.Distinct();
            foreach (var weeknum in weeknums)
            {
                foreach (var spot in spots)
                {
                    SpotWeeksGoalsRowEntity newRow = new() { Weeknum = weeknum, Spot = spot };
                    // A channel with no goal for this week and spot leaves its key absent from the
                    // row's dictionary.
                    foreach (var (channel, channel_index) in channelsIndex.OrderBy(c => c.Value))
                    {
                        if (data.TryGetValue(channel, out var weekData) && weekData.TryGetValue(weeknum, out var spotData) && spotData.TryGetValue(spot, out var goal))
                        {
                            newRow.ChannelSpotGoals[channel_index] = goal;
                        }
                    }
                    bindingData.Add(newRow);
                }
            }
        }
        /// <summary>
        /// Visits rows in the same week then spot order used to build them. For selected channels
        /// it compares the stored goal with the new one and updates the stored object in place when
        /// they differ.
        /// </summary>
        public void TransformData(Dictionary<Database.DTOs.ChannelDTO.ChannelDTO, Dictionary<int, Dictionary<Database.DTOs.SpotDTO.SpotDTO, Database.Entities.SpotGoals>>> data, IEnumerable<Database.DTOs.ChannelDTO.ChannelDTO> selectedChannels)
        {
            var weeknums = data.Values.SelectMany(d => d.Keys).Distinct().OrderBy(d => d).ToList();
            var spots = data.Values.Select(kv => kv.Values.First()).First().Keys.Distinct();

            int weekIndex = 0;
            foreach (var weeknum in weeknums)
            {
                int spotIndex = 0;
                foreach (var spot in spots)
                {
                    foreach (var (channel, channel_index) in channelsIndex.Where(ci => selectedChannels.Contains(ci.Key)).OrderBy(c => c.Value))
                    {
                        // With 3 spots, weekIndex 1 and spotIndex 2 give row 1 * 3 + 2 = 5.
                        if (!Database.Entities.SpotGoals.AreEqualSpotGoals(bindingData[weekIndex * spots.Count() + spotIndex].ChannelSpotGoals[channel_index], data[channel][weeknum][spot]))
                        {
                            bindingData[weekIndex * spots.Count() + spotIndex].ChannelSpotGoals[channel_index].UpdateSpotGoal(data[channel][weeknum][spot]);
                        }
                    }
                    spotIndex++;
                }
                weekIndex++;
            }
        }
        /// <summary>
        /// Registers an implicit DataGridCell style in the grid's resources, so selected cells draw
        /// with a light blue background and black text.
        /// </summary>
        private void ApplyCellStyle(DataGrid dataGrid)
        {
            Style cellStyle = new Style(typeof(DataGridCell));
            Trigger selectedTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            Setter backgroundSetter = new Setter(Control.BackgroundProperty, Brushes.LightBlue);
            Setter foregroundSetter = new Setter(Control.ForegroundProperty, Brushes.Black);
            selectedTrigger.Setters.Add(backgroundSetter);
            selectedTrigger.Setters.Add(foregroundSetter);
            cellStyle.Triggers.Add(selectedTrigger);
            dataGrid.Resources.Add(typeof(DataGridCell), cellStyle);

        }
        /// <summary>
        /// Returns this channel's goal from every row, in week then spot order. A channel never
        /// passed to AddChannel makes the index lookup throw.
        /// </summary>
        public List<Database.Entities.SpotGoals> GetChannelColumn(Database.DTOs.ChannelDTO.ChannelDTO channel)
        {
            return bindingData.Select(bd => bd.ChannelSpotGoals[channelsIndex[channel]]).ToList();
        }
        /// <summary>
        /// Scrolls the table's scroll viewer to the offset a caller supplies.
        /// </summary>
        public void ChangeHorizontalOffset(double offset)
        {
            svTable.ScrollToHorizontalOffset(offset);
        }
        public void ChangeVerticalOffset(double offset)
        {
            svTable.ScrollToVerticalOffset(offset);
        }
        /// <summary>
        /// Runs its body only once. It hides every channel's columns, then reveals the channels
        /// recorded before loading.
        /// </summary>
        private void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (firstTimeLoaded) return;
            firstTimeLoaded = true;
            foreach (var col in dataGrid.Columns)
            {
                col.Visibility = Visibility.Collapsed;
            }
            foreach (var visibleChannel in visibleChannelsBeforeLoading)
            {
                ShowChannel(visibleChannel);
                visibleChannelsBeforeLoading.Remove(visibleChannel);
            }
        }
        #endregion
    }

    /// <summary>
    /// One grid row: a week number and spot, plus goals keyed by channel position.
    /// </summary>
    public class SpotWeeksGoalsRowEntity : INotifyPropertyChanged
    {
        public int Weeknum { get; set; }
        public Database.DTOs.SpotDTO.SpotDTO Spot { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Keys are the channel positions from channelsIndex, and the column bindings index into
        /// this dictionary by those keys.
        /// </summary>
        public Dictionary<int, Database.Entities.SpotGoals> ChannelSpotGoals { get; set; } = new();
    }



}
