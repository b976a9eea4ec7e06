/*
 * Shows spot goals in a WPF DataGrid with one row per spot and, for each week and channel, three
 * columns for insertions, GRP and budget. The week count must be set before AddChannels builds the
 * columns and gives each channel its index. BindDataValues then builds the rows once and copies
 * values from the channel-week-spot dictionary into them on each call. Each row keeps its cells in
 * a dictionary keyed by week position times channel count plus channel index, which is the same
 * key the column bindings use. Show or hide requests made before the grid's Loaded event are
 * recorded, then applied after every column has been collapsed.
 */
using CampaignEditor.Helpers;
using Database.DTOs.ChannelDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// Interaction logic for SpotGoalsGridTableItem.xaml
    /// </summary>
    public partial class SpotGoalsGridTableItem : UserControl
    {
        private int channelsCounter = 0;
        /// <summary>
        /// Maps each channel to its zero-based position in the list passed to AddChannels; the
        /// number of entries is the channel count used in every cell key and column index.
        /// </summary>
        private Dictionary<ChannelDTO, int> channelsIndex = new Dictionary<ChannelDTO, int>();

        ObservableRangeCollection<SpotGoalsRowEntity> bindingData = new ObservableRangeCollection<SpotGoalsRowEntity>();

        /// <summary>
        /// Set by SetNumOfWeeks for building columns, and later overwritten by
        /// InitializeDataForBinding with the week count of the first channel in the data.
        /// </summary>
        private int numOfWeeks = 0;

        public SpotGoalsGridTableItem()
        {
            InitializeComponent();
            ApplyCellStyle(dataGrid);
        }
        public void SetNumOfWeeks(int numOfWeeks)
        {
            this.numOfWeeks = numOfWeeks;
        }

        public void AddChannels(List<ChannelDTO> channels)
        {
            // Columns are added week by week and, within a week, channel by channel, so channel j
            // in week i owns columns (i * count + j) * 3 to that plus 2; with two channels, week 1
            // and channel 1 bind key 3 and use columns 9, 10 and 11.
            for (int i = 0; i < numOfWeeks; i++)
            {
                for (int j = 0; j < channels.Count(); j++)
                {
                    var INSColumn = new DataGridTextColumn
                    {
                        Header = "INS",
                        Binding = new Binding($"ChannelWeekSpotGoals[{i * channels.Count() + j}].Insertations"),
                    };
                    var GRPColumn = new DataGridTextColumn
                    { 
                        Header = "GRP",
                        Binding = new Binding($"ChannelWeekSpotGoals[{i * channels.Count() + j}].Grp")
                        {
                            StringFormat = "N2"
                        }
                    };
                    var BUDColumn = new DataGridTextColumn
                    {
                        Header = "BUD",
                        Binding = new Binding($"ChannelWeekSpotGoals[{i * channels.Count() + j}].Budget")
                        {
                            StringFormat = "N2"
                        }
                    };

                    dataGrid.Columns.Add(INSColumn);
                    dataGrid.Columns.Add(GRPColumn);
                    dataGrid.Columns.Add(BUDColumn);
                }
            }

            // Indexes follow list order, and later lookups use this map's count as the channel
            // count, so it has to match the count used to build the columns.
            for (int j = 0; j < channels.Count(); j++)
            {
                channelsIndex[channels[j]] = j;
            }
        }

        public void ShowChannel(ChannelDTO channel)
        {
            // Before the grid has loaded, the request is only recorded, because dataGrid_Loaded
            // collapses every column and then shows the recorded channels.
            if (!firstTimeLoaded)
            {
                visibleChannelsBeforeLoading.Add(channel);
                return;
            }

            if (!channelsIndex.ContainsKey(channel) || !firstTimeLoaded)
            {
                return;
            }

            // Each channel has three adjacent columns per week, so its offset within a week is
            // index * 3 and each week spans channel count * 3 columns.
            int channelOffset = channelsIndex[channel] * 3;
            for (int i = 0; i < numOfWeeks; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int columnIndex = i * channelsIndex.Count() * 3 + channelOffset + j;
                    dataGrid.Columns[columnIndex].Visibility = Visibility.Visible;
                }
            }
        }


        HashSet<ChannelDTO> visibleChannelsBeforeLoading = new HashSet<ChannelDTO>();
        public void HideChannel(ChannelDTO channel)
        {
            // Before loading, hiding only cancels an earlier recorded show request.
            if(!firstTimeLoaded)
            {
                visibleChannelsBeforeLoading.Remove(channel);
                return;
            }
            if (!channelsIndex.ContainsKey(channel) || !firstTimeLoaded)
            {
                return;
            }

            // Uses the same column arithmetic as ShowChannel, but collapses the three columns in
            // every week.
            int channelOffset = channelsIndex[channel] * 3;
            for (int i = 0; i < numOfWeeks; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int columnIndex = i * channelsIndex.Count() * 3 + channelOffset + j;
                    dataGrid.Columns[columnIndex].Visibility = Visibility.Collapsed;
                }
            }
        }
        public void BindDataValues(Dictionary<ChannelDTO, Dictionary<int, Dictionary<SpotDTO, SpotGoals>>> data, IEnumerable<ChannelDTO> selectedChannels)
        {
            // Rows are created and attached as ItemsSource only while the collection is empty;
            // later calls update the existing cell objects in place.
            if (bindingData.Count() == 0)
            {
                InitializeDataForBinding(data);
                dataGrid.ItemsSource = bindingData;
            }
            TransformData(data,selectedChannels);
        }

        /// <summary>
        /// Forms the correct ObservableCollection for data binding using the input data.
        /// </summary>
        private void InitializeDataForBinding(Dictionary<ChannelDTO, Dictionary<int, Dictionary<SpotDTO, SpotGoals>>> data)
        {
            // The week count comes from the first channel in the dictionary and the spots from its
            // first week, so all channels are expected to share the same weeks and spots.
            this.numOfWeeks = data.Values.First().Count();
            foreach (var spot in data.Values.Select(kv => kv.Values.First()).First().Keys.Distinct())
            {
                SpotGoalsRowEntity rowEntity = new SpotGoalsRowEntity();
                rowEntity.Spot = spot;
                // Every row gets an empty SpotGoals for each key from 0 to weeks * channel count -
                // 1, so the column bindings find a value before any data arrives.
                for (int i = 0; i < numOfWeeks * channelsIndex.Count(); i++)
                {
                    rowEntity.ChannelWeekSpotGoals[i] = new SpotGoals();
                }
                bindingData.Add(rowEntity);
            }
        }

        /// <summary>
        /// Populates the values to be binded.
        /// </summary>
        public void TransformData(Dictionary<ChannelDTO, Dictionary<int, Dictionary<SpotDTO, SpotGoals>>> data, IEnumerable<ChannelDTO> selectedChannels)
        {
            // Weeks are sorted in ascending order, and i is a position in that order, not the week
            // number; with weeks 10, 11 and 12, week 11 becomes position 1.
            List<int> orderedWeekNums = data.Values.SelectMany(d => d.Keys).Distinct().OrderBy(d => d).ToList();
            List<int> differentColumns = new List<int>();
            // Spots are taken in the same way and order as in InitializeDataForBinding, so row j
            // matches the j-th spot.
            var spotsInOrder = data.Values.Select(kv=>kv.Values.First()).First().Keys.Distinct();
            int j = 0;
            foreach (SpotDTO spotDTO in spotsInOrder)
            {
                int i = 0;
                foreach (var week in orderedWeekNums)
                {
                    // Only selected channels are copied, in index order; the indexer lookups throw
                    // KeyNotFoundException if a selected channel lacks a week or spot.
                    foreach (var channel in channelsIndex.Where(ci=>selectedChannels.Contains(ci.Key)).OrderBy(c=>c.Value))
                    {
                        var currChannel = channel.Key;
                        var channelIndex = channel.Value;

                        // A cell is rewritten only when AreEqualSpotGoals reports a difference,
                        // and UpdateSpotGoal changes the existing object, so the bindings keep the
                        // same instance.
                        if (!SpotGoals.AreEqualSpotGoals(bindingData[j].ChannelWeekSpotGoals[i * channelsIndex.Count() + channelIndex], data[currChannel][week][spotDTO]))
                        {
                            differentColumns.Add(i * channelsIndex.Count() + channelIndex);
                            bindingData[j].ChannelWeekSpotGoals[i * channelsIndex.Count() + channelIndex].UpdateSpotGoal(data[currChannel][week][spotDTO]);
                        }
                    }
                    i++;
                }
                j++;
                dataGrid.ItemsSource = bindingData;
            }

        }

        /// <summary>
        /// Changes the hightlight color to light blue when a cell is selected.
        /// </summary>
        private void ApplyCellStyle(DataGrid dataGrid)
        {
            // Style for DataGridCell
            var cellStyle = new Style(typeof(DataGridCell));

            // Trigger for IsSelected
            var selectedTrigger = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true
            };

            // Setter to copmlement IsSelected trigger.
            var backgroundSetter = new Setter(DataGridCell.BackgroundProperty, Brushes.LightBlue);
            var foregroundSetter = new Setter(DataGridCell.ForegroundProperty, Brushes.Black);

            selectedTrigger.Setters.Add(backgroundSetter);
            selectedTrigger.Setters.Add(foregroundSetter);

            cellStyle.Triggers.Add(selectedTrigger);

            // Keying the style by the DataGridCell type makes it the implicit style for every cell
            // inside this grid.
            dataGrid.Resources.Add(typeof(DataGridCell), cellStyle);
        }

        /// <summary>
        /// Iterates over the whole column (DataGridColumn) to get all cell values in a List.
        /// </summary>
        public List<SpotGoals> GetWeekChannelColumn(int weekNum, ChannelDTO channel)
        {
            // weekNum is used as a zero-based week position, like i in TransformData, and together
            // with the channel's index forms the cell key read from each row in row order.
            return bindingData.Select(bd => bd.ChannelWeekSpotGoals[weekNum * channelsIndex.Count() + channelsIndex[channel]]).ToList();
        }

        public void ChangeHorizontalOffset(double offset)
        {
            // Scrolls the table's svTable viewer horizontally to the given offset.
            svTable.ScrollToHorizontalOffset(offset);
        }

        bool firstTimeLoaded = false;
        /// <summary>
        /// Runs its body only on the first Loaded event: it collapses all columns and then shows
        /// the channels recorded before loading.
        /// </summary>
        private void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (firstTimeLoaded) return;

            firstTimeLoaded = true;

            foreach(var col in dataGrid.Columns)
            {
                col.Visibility = Visibility.Collapsed;
            }

            foreach(ChannelDTO channel in visibleChannelsBeforeLoading)
            {
                this.ShowChannel(channel);
                visibleChannelsBeforeLoading.Remove(channel);
            }
            
        }
    }

    /// <summary>
    /// Needed for binding an entire row.
    /// </summary>
    public class SpotGoalsRowEntity : INotifyPropertyChanged
    {
        public SpotDTO Spot { get; set; }

        /// <summary>
        /// Keyed by week position * channel count + channel index; the column bindings read these
        /// entries through indexer paths such as ChannelWeekSpotGoals[5].
        /// </summary>
        public Dictionary<int, SpotGoals> ChannelWeekSpotGoals { get; set; } = new Dictionary<int, SpotGoals>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
