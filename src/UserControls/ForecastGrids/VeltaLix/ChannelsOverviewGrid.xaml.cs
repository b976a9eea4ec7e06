/*
 * Shows a per-channel summary of budget, GRP, EqGRP, EqCPP, affinity and airings in a grid, beside
 * side panels of channel and channel-group headers that follow the grid rows, and exports the same
 * table to an Excel worksheet. ConstructGrid sorts the channels and builds a hidden header for
 * each channel plus group headers. SelectedChannelsChanged then shows the chosen channels, sizes
 * the group headers, inserts subtotal headers and records the group spans the export uses.
 * AssignDataValues, or a period change, runs TransformData, which sums each selected channel over
 * the chosen period and appends a grand total and group subtotals; BindDataValues then pushes the
 * rows to the grid. Row order in _list, visible headers in spChannels and spans in printGroupName
 * all come from the same sort, so they line up only when SelectedChannelsChanged runs before
 * TransformData. ConfigurePeriods clears cached data, so it must come before AssignDataValues.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OfficeOpenXml;
using CampaignEditor.Helpers;
using OfficeOpenXml.Style;
using Border = System.Windows.Controls.Border;

namespace CampaignEditor.UserControls.ForecastGrids.VeltaLix
{
    /// <summary>
    /// Interaction logic for ChannelsOverviewGrid.xaml
    /// </summary>
    public partial class ChannelsOverviewGrid : UserControl
    {
        /// <summary>
        /// Per-group tally built by SelectedChannelsChanged and read again by TransformData.
        /// Groupname is the trimmed group name, or the channel name for a channel without a group.
        /// Chid is the first selected channel met for that name in sort order, and Counter is how
        /// many selected channels fall in it. Entries are compared by reference, so the Any check
        /// before each Add is what keeps one entry per name.
        /// </summary>
        private class GroupInfo
        {
            public string Groupname { get; set; }
            public int Chid { get; set; }
            public int Counter { get; set; }
        }

        /// <summary>
        /// Channels chosen for display, re-sorted by SelectedChannelsChanged; TransformData and
        /// PopulateWorksheet treat null or empty as nothing to show.
        /// </summary>
        public List<ChannelDTO> _selectedChannels;

        /// <summary>
        /// One entry in the period-value picker: a label and an inclusive date range that
        /// GetOverviewPeriodTotals uses to filter daily buckets.
        /// </summary>
        private sealed class OverviewPeriodOption
        {
            public string Label { get; init; } = string.Empty;
            public DateOnly Start { get; init; }
            public DateOnly End { get; init; }

            public string Description => $"{Start:dd.MM.yyyy} – {End:dd.MM.yyyy}";

            /// <summary>
            /// The combo box shows items through ToString, so the picker displays the label.
            /// </summary>
            public override string ToString() => Label;
        }

        /// <summary>
        /// Campaign bounds set by ConfigurePeriods; they seed the period options and the
        /// whole-campaign range.
        /// </summary>
        private DateOnly _overviewCampaignStart;
        private DateOnly _overviewCampaignEnd;
        /// <summary>
        /// _overviewPeriodsReady turns true only after ConfigurePeriods finishes. Until then the
        /// selection handlers do nothing and GetOverviewPeriodTotals sums only the latest date
        /// bucket. _updatingOverviewPeriods is raised while the code itself changes combo box
        /// items, so the SelectionChanged events that this fires are ignored.
        /// </summary>
        private bool _overviewPeriodsReady;
        private bool _updatingOverviewPeriods;
        /// <summary>
        /// Last data passed to AssignDataValues and its delta flag, kept so a period change can
        /// recompute the rows without the caller sending them again.
        /// </summary>
        private Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>>? _overviewSourceData;
        private bool _overviewUseDelta;

        /// <summary>
        /// _list is the working row list rebuilt by TransformData. _values is the grid's
        /// ItemsSource and receives _list only when BindDataValues, or an early return in
        /// TransformData, replaces its contents in one step.
        /// </summary>
        private List<ChannelOverviewRow> _list = new List<ChannelOverviewRow>();
        private ObservableRangeCollection<ChannelOverviewRow> _values = new ObservableRangeCollection<ChannelOverviewRow>();

        /// <summary>
        /// Applies the shared report style and column selection to the grid, with a transparent
        /// background and only a top border drawn.
        /// </summary>
        public ChannelsOverviewGrid()
        {
            InitializeComponent();
            CampaignEditor.Helpers.ReportGridStyleHelper.ApplyStandardDataGridStyle(dgGrid, compactMode: false);
            CampaignEditor.Helpers.ReportGridStyleHelper.EnableColumnSelection(dgGrid);
            dgGrid.Background = System.Windows.Media.Brushes.Transparent;
            dgGrid.BorderThickness = new Thickness(0, 1, 0, 0);
        }

        public List<ChannelDTO> _channels = new List<ChannelDTO>();
        /// <summary>
        /// Number of targets besides the buying target. Values above 1 and above 2 turn on the
        /// second and third target blocks in the rows, the grid columns and the export. It stays 2
        /// until ConstructGrid sets it.
        /// </summary>
        private int targetsNum = 2;
        /// <summary>
        /// Placeholder channels for total rows: chid -2 marks group subtotals and -1 the grand
        /// total. Both are named "Total", which is how DeleteDummyTotals finds subtotal headers.
        /// CalculateShares skips both because it keeps only chid &gt; 0.
        /// </summary>
        private ChannelDTO multipleChannelsDummy = new ChannelDTO(-2, "Total", true);
        private ChannelDTO dummyChannel = new ChannelDTO(-1, "Total", true);

        /// <summary>
        /// Channel id to group, supplied by ConstructGrid; a channel missing here becomes its own
        /// one-channel group.
        /// </summary>
        private Dictionary<int, ChannelGroupDTO> _chGroupsDict = new Dictionary<int, ChannelGroupDTO>();
        private Dictionary<int, int> chidCounter = new Dictionary<int, int>();
        private Dictionary<int, int> chidGroupLastIndex = new Dictionary<int, int>();
        /// <summary>
        /// Maps a channel id to the index of its group header in spGroups, so channels of one group
        /// share an index. SelectedChannelsChanged uses it to find which header to size.
        /// </summary>
        private Dictionary<int, int> chidGroupIndex = new Dictionary<int, int>();
        private HashSet<GroupInfo> groupInfoSet = new HashSet<GroupInfo>();
        /// <summary>
        /// Maps a group name, or an ungrouped channel's name, to the position in _channels of the
        /// last channel of that group, since each later channel overwrites the entry. The subtotal
        /// header is inserted just after that position.
        /// </summary>
        private Dictionary<string, int> groupChannelTotalIndex = new Dictionary<string, int>();

        /// <summary>
        /// Group header labels with the number of grid rows each spans: its channels, plus one
        /// subtotal row when there is more than one. They are stored in the order SetGroupHeight
        /// sized them, and PopulateLeftHeaders uses them to merge cells in the export.
        /// </summary>
        private List<Tuple<string, int>> printGroupName = new List<Tuple<string, int>>();
        /// <summary>
        /// Must run before SelectedChannelsChanged. It builds every channel header (all collapsed
        /// except Total) and zero-height group headers in sorted order, and fills the index maps
        /// the later methods read. Grid columns and header bands for targets beyond the given count
        /// are hidden.
        /// </summary>
        public void ConstructGrid(int targetsNum, List<ChannelDTO> channels, Dictionary<int, ChannelGroupDTO> channelChGroupDict)
        {
            dgGrid.ItemsSource = _values;

            this.targetsNum = targetsNum;
            this._chGroupsDict = channelChGroupDict;
            // _channels is refilled from the argument rather than taken as the caller's list,
            // because it is sorted and gets the Total entry appended below.
            _channels.Clear();

            spChannels.Children.Clear();
            spGroups.Children.Clear();

            foreach (var channel in channels)
            {
                _channels.Add(channel);
            }
            // Order: national groups first, then higher group Priority, then group name, or
            // channel name when ungrouped. Channels of one group share all three keys, so they end
            // up adjacent unless another entry has the same keys. Ungrouped channels get priority
            // -1 and so follow non-national grouped channels whose Priority is above -1.
            _channels = _channels
                .OrderByDescending(c => _chGroupsDict.ContainsKey(c.chid) && _chGroupsDict[c.chid].IsNational)
                .ThenByDescending(c => _chGroupsDict.ContainsKey(c.chid) ? _chGroupsDict[c.chid].Priority : -1)
                .ThenBy(c => _chGroupsDict.ContainsKey(c.chid) ? _chGroupsDict[c.chid].chgrname : c.chname)
                .ToList();
            // The grand-total entry goes last so its header is the last child of each side panel,
            // which later loops skip by stopping at Count - 1.
            _channels.Add(dummyChannel);
            // CounterAllGroup is the index of the last group header added to spGroups. It rises
            // only when a new header is created, so later channels of an already-seen group reuse
            // the current value. Example: channels A1 and A2 (group A), X (ungrouped) and Total
            // get group indexes 0, 0, 1, 2.
            int CounterAllGroup = -1;
            var index = 0;
            var usedGroupNames = new HashSet<string>();
            foreach (var _chItem in _channels)
            {
                // Every channel gets a collapsed header here; SelectedChannelsChanged later shows
                // the selected ones by position.
                AddChannelToStackPannel(_chItem);
                string groupName;
                if (channelChGroupDict.TryGetValue(_chItem.chid, out var group))
                {
                    if (!usedGroupNames.Contains(group.chgrname.Trim()))
                    {
                        chidGroupIndex[_chItem.chid] = ++CounterAllGroup;
                        usedGroupNames.Add(group.chgrname.Trim());
                        AddChannelGroupToStackPannel(group.chgrname.Trim());
                    }
                    else
                    {
                        chidGroupIndex[_chItem.chid] = CounterAllGroup;
                    }

                    groupName = group.chgrname.Trim();
                }
                else
                {
                    chidGroupIndex[_chItem.chid] = ++CounterAllGroup;
                    AddChannelGroupToStackPannel(_chItem.chname.Trim());

                    groupName = _chItem.chname.Trim();
                }
                // Written for every channel, so groupChannelTotalIndex ends up holding each
                // group's last position; in the example above that is 1 for group A.
                chidGroupLastIndex[_chItem.chid] = index;
                groupChannelTotalIndex[groupName] = index;
                index++;
            }

            // Hides the target blocks beyond targetsNum together with their header bands: the six
            // columns at 20–25 when fewer than three targets are used, and also those at 14–19
            // when fewer than two are used.
            if (this.targetsNum < 3)
            {
                brTgtTertiary.Visibility = Visibility.Collapsed;
                for (int i = 20; i < 26; i++)
                {
                    dgGrid.Columns[i].Visibility = Visibility.Collapsed;
                }

                if (this.targetsNum < 2)
                {
                    brTgtSecondary.Visibility = Visibility.Collapsed;
                    for (int i = 14; i < 20; i++)
                    {
                        dgGrid.Columns[i].Visibility = Visibility.Collapsed;
                    }
                }
            }

            // Only the Total channel header starts visible, and only the Total group header starts
            // with a height of one 22-pixel row, since nothing is selected yet.
            if (spChannels.Children.Count > 0)
            {
                spChannels.Children[spChannels.Children.Count - 1].Visibility = Visibility.Visible;
            }
            if (spGroups.Children.Count > 0)
            {
                var totalGroupBorder = spGroups.Children[spGroups.Children.Count - 1] as Border;
                if (totalGroupBorder != null)
                {
                    totalGroupBorder.Height = 22;
                }
            }
        }

        /// <summary>
        /// Group headers start at zero height. SetGroupHeight later gives them 22 pixels for each
        /// row they span, and the click handler and ResetGroupHeight treat height 0 as hidden.
        /// </summary>
        private void AddChannelGroupToStackPannel(string name)
        {
            var border = CreateSideHeader(name);
            border.Height = 0;
            border.Visibility = Visibility.Visible;
            border.Cursor = Cursors.Hand;
            border.PreviewMouseLeftButtonDown += ChannelGroupHeader_PreviewMouseLeftButtonDown;
            spGroups.Children.Add(border);
        }

        /// <summary>
        /// Without an index the header is appended collapsed, as in the initial build. With an
        /// index it is inserted visible, which is how subtotal headers are placed among the channel
        /// headers.
        /// </summary>
        private void AddChannelToStackPannel(ChannelDTO channel, int indexToInsert = -1)
        {
            var border = CreateSideHeader(channel.chname.Trim());
            border.Height = 22;
            border.Cursor = Cursors.Hand;
            border.PreviewMouseLeftButtonDown += ChannelHeader_PreviewMouseLeftButtonDown;
            if (indexToInsert < 0)
            {
                border.Visibility = Visibility.Collapsed;
                spChannels.Children.Add(border);
            }
            else
            {
                border.Visibility = Visibility.Visible;
                spChannels.Children.Insert(indexToInsert, border);
            }
        }

        /// <summary>
        /// Maps the clicked channel header to a grid row by counting the visible headers above it,
        /// since collapsed headers have no row. This works only while visible headers and grid rows
        /// are in the same order.
        /// </summary>
        private void ChannelHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
            {
                return;
            }

            // Example: headers A1 (visible), A2 (collapsed) and B1 (visible); clicking B1 selects
            // row 1.
            var visibleIndex = 0;
            foreach (var child in spChannels.Children.OfType<Border>())
            {
                if (child.Visibility != Visibility.Visible)
                {
                    continue;
                }

                if (ReferenceEquals(child, border))
                {
                    CampaignEditor.Helpers.ReportGridStyleHelper.SelectRow(dgGrid, visibleIndex);
                    e.Handled = true;
                    return;
                }

                visibleIndex++;
            }
        }

        /// <summary>
        /// Selects every grid row a group header spans. Each visible header with a height covers
        /// Height / 22 rows, so the running sum of earlier spans gives its first row. Example: with
        /// heights 66 and 22 the headers span rows 0–2 and row 3, so clicking the second selects
        /// row 3.
        /// </summary>
        private void ChannelGroupHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null || border.Visibility != Visibility.Visible)
            {
                return;
            }

            var rowIndex = 0;
            foreach (var child in spGroups.Children.OfType<Border>())
            {
                if (child.Visibility != Visibility.Visible || child.Height <= 0)
                {
                    continue;
                }

                // Rounded, with a floor of 1, so a fractional height still maps to at least one
                // row.
                var rowCount = Math.Max(1, (int)Math.Round(child.Height / 22.0));
                if (ReferenceEquals(child, border))
                {
                    CampaignEditor.Helpers.ReportGridStyleHelper.SelectRows(dgGrid, Enumerable.Range(rowIndex, rowCount));
                    e.Handled = true;
                    return;
                }

                rowIndex += rowCount;
            }
        }


        /// <summary>
        /// Brings the side panels in line with a new selection. It clears old subtotal headers and
        /// group heights, shows or collapses each channel header by position, then recounts the
        /// groups. Each group header is sized, and a subtotal header is inserted after every group
        /// with more than one selected channel. It must run after ConstructGrid and before
        /// TransformData, which reads the groupInfoSet built here.
        /// </summary>
        public void SelectedChannelsChanged(List<ChannelDTO> selectedChannels)
        {
            // printGroupName is rebuilt by SetGroupHeight below, so it is emptied first.
            printGroupName.Clear();

            _selectedChannels = selectedChannels;
            // This re-sorts with the same keys used in ConstructGrid, because the loop below pairs
            // spChannels.Children[i] with _channels[i] by position. The "Total" entry stays last,
            // as there.
            _channels = _channels.Where(c => c != dummyChannel).OrderByDescending(c => _chGroupsDict.ContainsKey(c.chid) && _chGroupsDict[c.chid].IsNational)
                .ThenByDescending(c => _chGroupsDict.ContainsKey(c.chid) ? _chGroupsDict[c.chid].Priority : -1)
                .ThenBy(c => _chGroupsDict.ContainsKey(c.chid) ? _chGroupsDict[c.chid].chgrname : c.chname)
                .Append(dummyChannel).ToList();

            List<int> indexToRemove = new List<int>();
            List<int> indexToMake_Visible = new List<int>();
            // Subtotal headers are removed before the visibility loop so spChannels again has one
            // child per _channels entry and index i names the same channel in both.
            DeleteDummyTotals();
            ResetGroupHeight();

            // The last child, the grand Total, is skipped here and stays visible.
            for (int i = 0; i < spChannels.Children.Count - 1; i++)
            {
                if (spChannels.Children[i].Visibility == Visibility.Visible)
                {
                    if (!selectedChannels.Select(ch => ch.chid).Contains(_channels[i].chid))
                    {
                        indexToRemove.Add(i);
                    }
                }

                if (spChannels.Children[i].Visibility == Visibility.Collapsed)
                {
                    if (selectedChannels.Select(ch => ch.chid).Contains(_channels[i].chid))
                    {
                        indexToMake_Visible.Add(i);
                    }
                }
            }

            foreach (var index in indexToRemove)
            {
                spChannels.Children[index].Visibility = Visibility.Collapsed;
            }
            foreach (var index in indexToMake_Visible)
            {
                spChannels.Children[index].Visibility = Visibility.Visible;
            }


            // Set group height accordingly.
            chidCounter.Clear();
            groupInfoSet.Clear();
            // Sorted with the same keys as _channels so groups are counted, and their subtotal
            // headers inserted, in display order.
            _selectedChannels = _selectedChannels.OrderByDescending(c => _chGroupsDict.ContainsKey(c.chid) && _chGroupsDict[c.chid].IsNational)
                .ThenByDescending(c => _chGroupsDict.ContainsKey(c.chid) ? _chGroupsDict[c.chid].Priority : -1)
                .ThenBy(c => _chGroupsDict.ContainsKey(c.chid) ? _chGroupsDict[c.chid].chgrname : c.chname)
                .ToList();
            // Grouped channels add to one entry per trimmed group name; an ungrouped channel
            // always gets its own entry with a count of 1.
            foreach (var ch in _selectedChannels)
            {
                if (_chGroupsDict.TryGetValue(ch.chid, out var group))
                {
                    if (!(groupInfoSet.Any(gi => gi.Groupname == group.chgrname.Trim())))
                    {
                        groupInfoSet.Add(new GroupInfo()
                        {
                            Groupname = group.chgrname.Trim(),
                            Chid = ch.chid,
                            Counter = 1
                        });
                    }
                    else
                    {
                        groupInfoSet.First(gi => gi.Groupname == group.chgrname.Trim()).Counter++;
                    }
                    continue;
                }
                groupInfoSet.Add(new GroupInfo()
                {
                    Groupname = ch.chname.Trim(),
                    Chid = ch.chid,
                    Counter = 1
                });
            }

            // offset counts the subtotal headers already inserted in this loop, each of which
            // pushes later positions down by one. Example: group A ends at position 2 and group B
            // at 5, both with two selected channels. A's subtotal goes to 3, and B's to 5 + 1 + 1
            // = 7.
            int offset = 0;
            foreach (var grin in groupInfoSet)
            {
                var name = grin.Groupname;
                var count = grin.Counter;
                var groupIndex = chidGroupIndex[grin.Chid];
                // A single-channel group spans one row and gets no subtotal. A larger group spans
                // its channels plus one subtotal row, so three channels give a height of 4 × 22 =
                // 88.
                if (count == 1)
                {
                    SetGroupHeight(groupIndex, 1);
                }
                else
                {
                    SetGroupHeight(groupIndex, count + 1);
                    var totalIndex = groupChannelTotalIndex[name] + 1 + (offset++);
                    AddChannelToStackPannel(multipleChannelsDummy, totalIndex);
                }
            }
        }

        /// <summary>
        /// Removes every child whose Tag text is "Total" except the last child, which the bound
        /// Count - 1 always excludes. i steps back after a removal so the child that moved into
        /// position i is checked too.
        /// </summary>
        private void DeleteDummyTotals()
        {
            for (int i = 0; i < spChannels.Children.Count - 1; i++)
            {

                if (GetHeaderText(spChannels.Children[i] as Border) == "Total")
                {
                    spChannels.Children.RemoveAt(i);
                    i--;
                }
            }
        }
        /// <summary>
        /// Sizes a group header to count rows of 22 pixels and records its label and span for the
        /// Excel export. UpdateLayout makes the new height apply at once.
        /// </summary>
        private void SetGroupHeight(int index, int count)
        {
            var border = spGroups.Children[index] as Border;
            border.Height = count * 22;
            border.UpdateLayout();
            printGroupName.Add(new Tuple<string, int>(GetHeaderText(border), count));
        }

        /// <summary>
        /// Sets every group header to zero height except the last, the grand Total, which keeps its
        /// one-row height from ConstructGrid.
        /// </summary>
        private void ResetGroupHeight()
        {
            for (int i = 0; i < spGroups.Children.Count - 1; i++)
            {
                if (spGroups.Children[i] is not Border border)
                {
                    continue;
                }
                border.Height = 0;
            }
        }

        /// <summary>
        /// Builds one side header cell. The text is also stored in Tag so GetHeaderText can read it
        /// back without reaching into the TextBlock.
        /// </summary>
        private static Border CreateSideHeader(string text)
        {
            var border = new Border
            {
                Background = CampaignEditor.Helpers.ReportGridStyleHelper.HeaderBackgroundBrush,
                BorderBrush = System.Windows.Media.Brushes.Black,
                BorderThickness = new Thickness(1),
                Tag = text,
                Child = new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeights.Normal,
                    Foreground = System.Windows.Media.Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(4, 0, 4, 0)
                }
            };

            return border;
        }

        /// <summary>
        /// Returns the text from Tag, or an empty string when the border is null or its Tag is not
        /// a string.
        /// </summary>
        private static string GetHeaderText(Border? border)
        {
            if (border?.Tag is string text)
            {
                return text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Caches the data and delta flag for later period changes, then rebuilds _list; the grid
        /// is not updated until BindDataValues is called. Data is keyed by channel, then by date,
        /// then by spot.
        /// </summary>
        public void AssignDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data, bool useDelta = false)
        {
            _overviewSourceData = data;
            _overviewUseDelta = useDelta;
            TransformData(data, useDelta);
        }

        /// <summary>
        /// Rebuilds _list in display order. It adds a row for each selected channel, summed over
        /// the current period, then the grand total from CalculateShares, then a subtotal row after
        /// each multi-channel group. It relies on groupInfoSet from SelectedChannelsChanged
        /// matching the current selection.
        /// </summary>
        private void TransformData(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data, bool useDelta = false)
        {
            _list.Clear();
            // With nothing selected the grid is emptied at once, without waiting for
            // BindDataValues.
            if (_selectedChannels == null || _selectedChannels.Count() == 0)
            {
                _values.ReplaceRange(_list);
                return;
            }
            // The Total entry (chid -1) is dropped, and only selected channels are kept. Contains
            // on the list uses ChannelDTO equality, not chid.
            data = data.Where(kv => kv.Key.chid != -1 && _selectedChannels.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (data.Count == 0) {
                _values.Clear();
                return;
            }
            var selectedIds = _selectedChannels.Select(ch => ch.chid);
            // Walking _channels, minus the trailing Total, rather than the data gives rows in the
            // same sorted order as the side headers.
            for (int i = 0; i < _channels.Count() - 1; i++)
            {
                if (selectedIds.Contains(_channels[i].chid))
                {
                    var channel = _channels[i];
                    var dateData = data[channel];
                    var chid = channel.chid;

                    // Budget, GRP, EqGRP and insertion counts come from the period totals; cost
                    // per point and affinity are derived here.
                    var goals = GetOverviewPeriodTotals(dateData);
                    var row = new ChannelOverviewRow(channel);
                    row.Budget = goals.Budget;
                    row.BudgetP = goals.BudgetP;

                    // EqCPP is budget per EqGRP, or 0 when EqGRP is 0. Example: Budget 1000 and
                    // EqGrp1 40 give 25.
                    row.EqCPP1 = goals.EqGrp1 == 0 ? 0 : goals.Budget / goals.EqGrp1;
                    row.GRP1 = goals.Grp;
                    row.GRP1P = goals.GrpP;
                    row.EqGRP1 = goals.EqGrp1;
                    row.EqGRP1P = goals.EqGrp1P;
                    // Affinity is a target's GRP as a percentage of the buying-target GRP: Grp 50
                    // over GrpSale 40 gives 125.
                    row.Affinity1 = 100 * (goals.GrpSale != 0 ? goals.Grp / goals.GrpSale : 0);

                    row.EqCPPSale = goals.EqGrpSale == 0 ? 0 : goals.Budget / goals.EqGrpSale;
                    row.GRPSale = goals.GrpSale;
                    row.GRPSaleP = goals.GrpSaleP;
                    row.EqGRPSale = goals.EqGrpSale;
                    row.EqGRPSaleP = goals.EqGrpSaleP;
                    // Measured against itself, the buying target is 100, or 0 when its GRP is 0.
                    row.AffinitySale = 100 * (goals.GrpSale != 0 ? 1 : 0);
                    // Second and third target figures are filled only when those targets are
                    // shown.
                    if (this.targetsNum > 1)
                    {
                        row.EqCPP2 = goals.EqGrp2 == 0 ? 0 : goals.Budget / goals.EqGrp2;
                        row.GRP2 = goals.Grp2;
                        row.GRP2P = goals.Grp2P;
                        row.EqGRP2 = goals.EqGrp2;
                        row.EqGRP2P = goals.EqGrp2P;
                        row.Affinity2 = 100 * (goals.GrpSale != 0 ? goals.Grp2 / goals.GrpSale : 0);

                        if (this.targetsNum > 2)
                        {
                            row.EqCPP3 = goals.EqGrp3 == 0 ? 0 : goals.Budget / goals.EqGrp3;
                            row.GRP3 = goals.Grp3;
                            row.GRP3P = goals.Grp3P;
                            row.EqGRP3 = goals.EqGrp3;
                            row.EqGRP3P = goals.EqGrp3P;
                            row.Affinity3 = 100 * (goals.GrpSale != 0 ? goals.Grp3 / goals.GrpSale : 0);
                        }
                    }

                    row.Airings = goals.Insertations;
                    row.AiringsP = goals.InsertationsP;

                    _list.Add(row);
                }
            }

            // Subtotals are inserted after CalculateShares, so the grand total sums only channel
            // rows. counter is the number of channel rows in the groups already passed, and
            // totalIndex the number of subtotals already inserted; their sum is where the next
            // group now starts. Example: groups of 2, 1 and 3 channels get subtotals at 2 and 7,
            // giving A1 A2 sub B1 C1 C2 C3 sub Total.
            var totalIndex = 0;

            var counter = 0;
            CalculateShares(useDelta);
            foreach (var grin in groupInfoSet)
            {
                var count = grin.Counter;
                var lastIndex = grin.Chid;
                if (count > 1)
                {
                    AddTotalRow(counter + (totalIndex++), count);
                }
                counter += count;
            }
        }

        /// <summary>
        /// Adds up counter rows, starting at firstIndex, with ChannelOverviewRow's + operator and
        /// inserts the result right after them. Cost per point and affinity are then recomputed
        /// from the summed budget and GRP values.
        /// </summary>
        private void AddTotalRow(int firstIndex, int counter)
        {
            var rows = _list.Skip(firstIndex).Take(counter).ToList();
            var multipleRow = new ChannelOverviewRow(multipleChannelsDummy);
            foreach (var row in rows)
            {
                multipleRow += row;
            }
            multipleRow.EqCPP1 = multipleRow.EqGRP1 == 0 ? 0 : (multipleRow.Budget / multipleRow.EqGRP1);
            multipleRow.EqCPPSale = multipleRow.EqGRPSale == 0 ? 0 : (multipleRow.Budget / multipleRow.EqGRPSale);
            multipleRow.EqCPP2 = multipleRow.EqGRP2 == 0 ? 0 : (multipleRow.Budget / multipleRow.EqGRP2);
            multipleRow.EqCPP3 = multipleRow.EqGRP3 == 0 ? 0 : (multipleRow.Budget / multipleRow.EqGRP3);
            multipleRow.Affinity1 = multipleRow.GRPSale == 0 ? 0 : 100 * multipleRow.GRP1 / multipleRow.GRPSale;
            multipleRow.AffinitySale = multipleRow.GRPSale == 0 ? 0 : 100;
            multipleRow.Affinity2 = multipleRow.GRPSale == 0 ? 0 : 100 * multipleRow.GRP2 / multipleRow.GRPSale;
            multipleRow.Affinity3 = multipleRow.GRPSale == 0 ? 0 : 100 * multipleRow.GRP3 / multipleRow.GRPSale;
            _list.Insert(firstIndex + counter, multipleRow);
        }
        /// <summary>
        /// Appends the grand-total row and fills the share fields of every channel row. In delta
        /// mode each share is the ratio of a value to its P counterpart; otherwise it is the
        /// channel's fraction of the total. Only rows with chid &gt; 0 take part, so subtotal and
        /// total rows are never summed.
        /// </summary>
        private void CalculateShares(bool useDelta = false)
        {
            // channels is a lazy query over _list that is enumerated several times. The total row
            // added below stays out of later enumerations because its chid is -1.
            var channels = _list.Where(or => or.Channel.chid > 0);
            // With no channel rows, no total row is added.
            if (channels.Count() == 0)
            {
                return;
            }
            var sumRow = new ChannelOverviewRow(dummyChannel);
            foreach (var row in channels)
            {
                sumRow.Budget += row.Budget;
                sumRow.BudgetP += row.BudgetP;

                sumRow.GRP1 += row.GRP1;
                sumRow.GRP1P += row.GRP1P;
                sumRow.EqGRP1 += row.EqGRP1;
                sumRow.EqGRP1P += row.EqGRP1P;
                // Affinities summed here are replaced below by values computed from the summed
                // GRPs.
                sumRow.Affinity1 += row.Affinity1;

                sumRow.GRPSale += row.GRPSale;
                sumRow.GRPSaleP += row.GRPSaleP;
                sumRow.EqGRPSale += row.EqGRPSale;
                sumRow.EqGRPSaleP += row.EqGRPSaleP;
                sumRow.AffinitySale += row.AffinitySale;

                if (this.targetsNum > 1)
                {
                    sumRow.GRP2 += row.GRP2;
                    sumRow.GRP2P += row.GRP2P;
                    sumRow.EqGRP2 += row.EqGRP2;
                    sumRow.EqGRP2P += row.EqGRP2P;
                    sumRow.Affinity2 += row.Affinity2;

                    if (this.targetsNum > 2)
                    {
                        sumRow.GRP3 += row.GRP3;
                        sumRow.GRP3P += row.GRP3P;
                        sumRow.EqGRP3 += row.EqGRP3;
                        sumRow.EqGRP3P += row.EqGRP3P;
                        sumRow.Affinity3 += row.Affinity3;
                    }
                }

                sumRow.Airings += row.Airings;
                sumRow.AiringsP += row.AiringsP;
            }

            sumRow.Affinity1 = sumRow.GRPSale == 0 ? 0 : 100 * sumRow.GRP1 / sumRow.GRPSale;
            sumRow.AffinitySale = sumRow.GRPSale == 0 ? 0 : 100;
            sumRow.Affinity2 = sumRow.GRPSale == 0 ? 0 : 100 * sumRow.GRP2 / sumRow.GRPSale;
            sumRow.Affinity3 = sumRow.GRPSale == 0 ? 0 : 100 * sumRow.GRP3 / sumRow.GRPSale;

            sumRow.EqCPP1 = sumRow.EqGRP1 == 0 ? 0 : sumRow.Budget / sumRow.EqGRP1;
            sumRow.EqCPPSale = sumRow.EqGRPSale == 0 ? 0 : sumRow.Budget / sumRow.EqGRPSale;
            sumRow.EqCPP2 = sumRow.EqGRP2 == 0 ? 0 : sumRow.Budget / sumRow.EqGRP2;
            sumRow.EqCPP3 = sumRow.EqGRP3 == 0 ? 0 : sumRow.Budget / sumRow.EqGRP3;

            // Delta mode: each total share is the current value over its P value. Example: Budget
            // 1200 and BudgetP 1000 give 1.2, which the export format shows as 120%.
            if (useDelta)
            {
                sumRow.BudgetS = sumRow.BudgetP == 0 ? 0 : sumRow.Budget / sumRow.BudgetP;
                sumRow.GRPS1 = sumRow.GRP1P == 0 ? 0 : sumRow.GRP1 / sumRow.GRP1P;
                sumRow.GRPS2 = sumRow.GRP2P == 0 ? 0 : sumRow.GRP2 / sumRow.GRP2P;
                sumRow.GRPS3 = sumRow.GRP3P == 0 ? 0 : sumRow.GRP3 / sumRow.GRP3P;
                sumRow.GRPSSale = sumRow.GRPSaleP == 0 ? 0 : sumRow.GRPSale / sumRow.GRPSaleP;
                sumRow.EqGRPS1 = sumRow.EqGRP1P == 0 ? 0 : sumRow.EqGRP1 / sumRow.EqGRP1P;
                sumRow.EqGRPS2 = sumRow.EqGRP2P == 0 ? 0 : sumRow.EqGRP2 / sumRow.EqGRP2P;
                sumRow.EqGRPS3 = sumRow.EqGRP3P == 0 ? 0 : sumRow.EqGRP3 / sumRow.EqGRP3P;
                sumRow.EqGRPSSale = sumRow.EqGRPSaleP == 0 ? 0 : sumRow.EqGRPSale / sumRow.EqGRPSaleP;
                // The decimal casts keep the fraction, so 3 airings against 4 give 0.75.
                sumRow.AiringsS = sumRow.AiringsP == 0 ? 0 : (decimal)1.0 * (decimal)(sumRow.Airings) / (decimal)(sumRow.AiringsP);
            }
            else
            {
                // Without deltas the total is the whole, so each of its shares is 1 (100%), or 0
                // when the value itself is 0.
                sumRow.BudgetS = sumRow.Budget == 0 ? 0 : 1;
                sumRow.GRPS1 = sumRow.GRP1 == 0 ? 0 : 1;
                sumRow.GRPS2 = sumRow.GRP2 == 0 ? 0 : 1;
                sumRow.GRPS3 = sumRow.GRP3 == 0 ? 0 : 1;
                sumRow.GRPSSale = sumRow.GRPSale == 0 ? 0 : 1;
                sumRow.EqGRPS1 = sumRow.EqGRP1 == 0 ? 0 : 1;
                sumRow.EqGRPS2 = sumRow.EqGRP2 == 0 ? 0 : 1;
                sumRow.EqGRPS3 = sumRow.EqGRP3 == 0 ? 0 : 1;
                sumRow.EqGRPSSale = sumRow.EqGRPSale == 0 ? 0 : 1;
                sumRow.AiringsS = sumRow.Airings == 0 ? 0 : 1;
            }


            // Added before the channel loops below; the chid filter keeps it out of them.
            _list.Add(sumRow);
            if (useDelta)
            {
                // Delta mode: each channel is compared with its own P value, not with the total.
                foreach (var row in channels)
                {
                    row.BudgetS = row.BudgetP == 0 ? 0 : row.Budget / row.BudgetP;
                    row.GRPS1 = row.GRP1P == 0 ? 0 : row.GRP1 / row.GRP1P;
                    row.EqGRPS1 = row.EqGRP1P == 0 ? 0 : row.EqGRP1 / row.EqGRP1P;
                    row.GRPSSale = row.GRPSaleP == 0 ? 0 : row.GRPSale / row.GRPSaleP;
                    row.EqGRPSSale = row.EqGRPSaleP == 0 ? 0 : row.EqGRPSale / row.EqGRPSaleP;
                    if (this.targetsNum > 1)
                    {
                        row.GRPS2 = row.GRP2P == 0 ? 0 : row.GRP2 / row.GRP2P;
                        row.EqGRPS2 = row.EqGRP2P == 0 ? 0 : row.EqGRP2 / row.EqGRP2P;
                        if (this.targetsNum > 2)
                        {
                            row.GRPS3 = row.GRP3P == 0 ? 0 : row.GRP3 / row.GRP3P;
                            row.EqGRPS3 = row.EqGRP3P == 0 ? 0 : row.EqGRP3 / row.EqGRP3P;
                        }

                    }
                    row.AiringsS = row.AiringsP == 0 ? 0 : (decimal)(row.Airings) / (decimal)(row.AiringsP);
                }
            }
            else
            {
                // Share of the total: a channel with Budget 300, when the total is 1200, gets
                // 0.25.
                foreach (var row in channels)
                {
                    row.BudgetS = sumRow.Budget == 0 ? 0 : row.Budget / sumRow.Budget;
                    row.GRPS1 = sumRow.GRP1 == 0 ? 0 : row.GRP1 / sumRow.GRP1;
                    row.EqGRPS1 = sumRow.EqGRP1 == 0 ? 0 : row.EqGRP1 / sumRow.EqGRP1;
                    row.GRPSSale = sumRow.GRPSale == 0 ? 0 : row.GRPSale / sumRow.GRPSale;
                    row.EqGRPSSale = sumRow.EqGRPSale == 0 ? 0 : row.EqGRPSale / sumRow.EqGRPSale;
                    if (this.targetsNum > 1)
                    {
                        row.GRPS2 = sumRow.GRP2 == 0 ? 0 : row.GRP2 / sumRow.GRP2;
                        row.EqGRPS2 = sumRow.EqGRP2 == 0 ? 0 : row.EqGRP2 / sumRow.EqGRP2;
                        if (this.targetsNum > 2)
                        {
                            row.GRPS3 = sumRow.GRP3 == 0 ? 0 : row.GRP3 / sumRow.GRP3;
                            row.EqGRPS3 = sumRow.EqGRP3 == 0 ? 0 : row.EqGRP3 / sumRow.EqGRP3;
                        }

                    }
                    row.AiringsS = sumRow.Airings == 0 ? 0 : (decimal)(row.Airings) / (decimal)(sumRow.Airings);
                }
            }
        }

        /// <summary>
        /// Copies _list into the bound collection in one replace; call it after AssignDataValues,
        /// since TransformData fills only _list.
        /// </summary>
        public void BindDataValues()
        {
            _values.ReplaceRange(_list);

        }

        /// <summary>
        /// Keeps the grid's horizontal scroll in step with the top header strip.
        /// </summary>
        private void svTopHeaders_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sViewer = VisualTreeTraversalHelper.FindVisualChild<ScrollViewer>(this.dgGrid);

            sViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);

        }
        /// <summary>
        /// Writes the table to a worksheet. Group and channel labels go in the first two columns,
        /// headers in the two rows starting at rowOff, and values from rowOff + 2, followed by a
        /// merged line describing the period. Nothing is written when no channel is selected.
        /// </summary>
        public void PopulateWorksheet(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
        {
            if (_selectedChannels == null || _selectedChannels.Count == 0)
            {
                return;
            }

            // Exports _values, the rows currently bound to the grid.
            var data = _values.ToList();

            PopulateHeaders(worksheet, rowOff, colOff);
            PopulateData(worksheet, data, rowOff + 2, colOff + 2);

            for (int col = 1; col <= worksheet.Dimension.End.Column; col++)
            {
                worksheet.Column(col).AutoFit();
            }

            // Leaves one blank row after the data, whose last row is rowOff + 1 + data.Count.
            int periodRowIndex = (rowOff + 2) + data.Count + 1;
            // The 4 is two label columns plus Budget and Budget Share. Then come six columns for
            // each target, including the buying target, and two airings columns. Example:
            // targetsNum 2 gives 4 + 18 + 2 = 24 columns for the merged note.
            int columnCount = 4 + 6 * (this.targetsNum + 1) + 2;
            int lastColumn = colOff + columnCount - 1;
            var periodDescriptionCell = worksheet.Cells[periodRowIndex, colOff, periodRowIndex, lastColumn];
            periodDescriptionCell.Merge = true;
            periodDescriptionCell.Value = GetExportPeriodDescription();
            periodDescriptionCell.Style.Font.Size = 11;
            periodDescriptionCell.Style.Font.Italic = true;
            periodDescriptionCell.Style.Font.Color.SetColor(System.Drawing.Color.FromArgb(80, 80, 80));
            periodDescriptionCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            periodDescriptionCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            periodDescriptionCell.Style.WrapText = true;
            worksheet.Row(periodRowIndex).Height = 30;
        }

        /// <summary>
        /// Writes one worksheet row for each grid row. The column order must match
        /// PopulateDataHeaders and SetColumnFormat, which walk the same blocks in the same order
        /// with the same target checks.
        /// </summary>
        private void PopulateData(ExcelWorksheet worksheet, List<ChannelOverviewRow> data, int rowOff, int colOff)
        {
            for (int rowIndex = 0; rowIndex < data.Count(); rowIndex++)
            {
                int colIndex = 0;
                var rowData = data[rowIndex];

                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.Budget;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.BudgetS;

                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqCPP1;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRP1;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRPS1;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRP1;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRPS1;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.Affinity1;

                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqCPPSale;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRPSale;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRPSSale;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRPSale;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRPSSale;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.AffinitySale;

                if (this.targetsNum > 1)
                {
                    worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqCPP2;
                    worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRP2;
                    worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRPS2;
                    worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRP2;
                    worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRPS2;
                    worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.Affinity2;

                    if (this.targetsNum > 2)
                    {
                        worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqCPP3;
                        worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRP3;
                        worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.GRPS3;
                        worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRP3;
                        worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.EqGRPS3;
                        worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.Affinity3;
                    }
                }

                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.Airings;
                worksheet.Cells[rowOff + rowIndex, colOff + colIndex++].Value = rowData.AiringsS;
            }

            SetColumnFormat(worksheet, rowOff, colOff);

        }
        /// <summary>
        /// Formats whole columns in the data layout: money and point values with two decimals,
        /// shares as percentages (0.25 shows as 25%), and affinities and airings as whole numbers.
        /// </summary>
        private void SetColumnFormat(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            var decimalFormat = "#,##0.00";
            var percentageFormat = "0%";
            var integerFormat = "0";

            int colIndex = 0;

            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;

            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = integerFormat;

            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = integerFormat;

            if (this.targetsNum > 1)
            {
                worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
                worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
                worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
                worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
                worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
                worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = integerFormat;

                if (this.targetsNum > 2)
                {
                    worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
                    worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
                    worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
                    worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = decimalFormat;
                    worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;
                    worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = integerFormat;
                }
            }

            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = integerFormat;
            worksheet.Column(colOff + colIndex++).Style.Numberformat.Format = percentageFormat;

        }
        /// <summary>
        /// Target titles start four columns in, over the first target block. The data header row
        /// and the left labels share the row below, with the labels in the first two columns, so
        /// channel names line up with the values written from rowOff + 2.
        /// </summary>
        private void PopulateHeaders(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1)
        {
            PopulateTopHeaders(worksheet, rowOff, colOff + 4);
            PopulateDataHeaders(worksheet, rowOff + 1, colOff + 2);
            PopulateLeftHeaders(worksheet, rowOff + 1, colOff);
        }
        /// <summary>
        /// Merges a six-column title over each target block: primary and buying always, secondary
        /// and tertiary only when shown. The offsets step by 6 to match the per-target columns
        /// PopulateData writes.
        /// </summary>
        private void PopulateTopHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            var borders = new List<ExcelRange>();

            worksheet.Cells[rowOff, colOff, rowOff, colOff + 5].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = "Primary Target";
            borders.Add(worksheet.Cells[rowOff, colOff, rowOff, colOff + 5]);

            worksheet.Cells[rowOff, colOff + 6, rowOff, colOff + 11].Merge = true;
            worksheet.Cells[rowOff, colOff + 6].Value = "Buying Target";
            borders.Add(worksheet.Cells[rowOff, colOff + 6, rowOff, colOff + 11]);

            if (this.targetsNum > 1)
            {
                worksheet.Cells[rowOff, colOff + 12, rowOff, colOff + 17].Merge = true;
                worksheet.Cells[rowOff, colOff + 12].Value = "Secondary Target";
                borders.Add(worksheet.Cells[rowOff, colOff + 12, rowOff, colOff + 17]);
                if (this.targetsNum > 2)
                {
                    worksheet.Cells[rowOff, colOff + 18, rowOff, colOff + 23].Merge = true;
                    worksheet.Cells[rowOff, colOff + 18].Value = "Tertiary Target";
                    borders.Add(worksheet.Cells[rowOff, colOff + 18, rowOff, colOff + 23]);
                }
            }

            foreach (var border in borders)
            {
                border.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                border.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Fill.PatternType = ExcelFillStyle.Solid;
                border.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#DAA520"));
            }
        }

        /// <summary>
        /// There are 2 + 6 × (targetsNum + 1) + 2 headers, the same column count the merged period
        /// note uses.
        /// </summary>
        private void PopulateDataHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            List<string> headers = new List<string>
            {
                "Budget", "Budget Share"
            };
            string[] headersPerTarget = { "EqCPP", "GRP", "GRP Share", "EqGRP", "EqGRP Share", "Affinity" };
            for (int i = 0; i < targetsNum + 1; i++)
            {
                headers.AddRange(headersPerTarget);
            }
            headers.Add("Airings");
            headers.Add("Airings Share");

            for (int col = 0; col < headers.Count(); col++)
            {
                worksheet.Cells[rowOff, colOff + col].Value = headers[col];
            }

            var borders = new List<ExcelRange>();
            borders.Add(worksheet.Cells[rowOff, colOff, rowOff, colOff + headers.Count()]);
            foreach (var border in borders)
            {
                border.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                border.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Fill.PatternType = ExcelFillStyle.Solid;
                border.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#DAA520"));
            }
        }
        /// <summary>
        /// Each group label is merged down over the number of rows printGroupName records for it,
        /// so it lines up with its channel and subtotal rows; the grand Total follows the last
        /// group. Channel names come from _list in row order.
        /// </summary>
        private void PopulateLeftHeaders(ExcelWorksheet worksheet, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Value = "Channel Groups";
            var row = rowOff + 1;
            foreach (var gi in printGroupName)
            {
                var count = gi.Item2;
                var name = gi.Item1;

                // Example: spans of 3 and 1 starting at row 5 merge rows 5–7 for the first group
                // and row 8 for the second, and Total lands in row 9.
                worksheet.Cells[row, colOff, row + count - 1, colOff].Merge = true;
                worksheet.Cells[row, colOff].Value = name;
                row += count;
            }
            worksheet.Cells[row, colOff].Value = "Total";
            worksheet.Cells[rowOff, colOff + 1].Value = "Channels";
            row = rowOff + 1;
            foreach (var name in _list.Select(c => c.ChannelName.Trim()).ToList())
            {
                worksheet.Cells[row, colOff + 1].Value = name;
                row++;
            }

            var borders = new List<ExcelRange>();
            borders.Add(worksheet.Cells[rowOff, colOff, row - 1, colOff + 1]);

            foreach (var border in borders)
            {
                border.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                border.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                border.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                border.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);

                border.Style.Fill.PatternType = ExcelFillStyle.Solid;
                border.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#DAA520"));
            }
        }

        /// <summary>
        /// Builds the note under the exported table from the two period pickers. Before
        /// ConfigurePeriods, or with no option chosen, it falls back to the whole campaign;
        /// otherwise it names the chosen week or month and appends its inclusive date range.
        /// </summary>
        private String GetExportPeriodDescription()
        {
            OverviewPeriodOption? option = cbOverviewPeriodValue.SelectedItem as OverviewPeriodOption;
            if (!_overviewPeriodsReady || option == null)
            {
                return "Displayed data for the whole campaign.";
            }

            string periodText = cbOverviewPeriod.SelectedIndex switch
            {
                1 => "Displayed data for the period of " + option.Label,
                2 => "Displayed data for " + option.Label,
                _ => "Displayed data for the whole campaign"
            };

            return $"{periodText} " +
                $"({option.Start:dd.MM.yyyy} – {option.End:dd.MM.yyyy}, inclusive).";
        }
        /// <summary>
        /// Looks up the grid's inner ScrollViewer once the grid has loaded; its scroll events then
        /// drive the channel header panel.
        /// </summary>
        private void dgGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var sViewer = VisualTreeTraversalHelper.FindVisualChild<ScrollViewer>(this.dgGrid);

            if (sViewer != null)
            {
                sViewer.ScrollChanged += DgGrid_ScrollChanged;
            }

        }

        /// <summary>
        /// The grid offset is multiplied by RowHeight to get pixels for the header panel. This
        /// matches when the grid scrolls by whole rows, as a ScrollViewer does with content
        /// scrolling. Example: 3 rows at RowHeight 22 move the panel 66 pixels.
        /// </summary>
        private void DgGrid_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            svChannels.ScrollToVerticalOffset(e.VerticalOffset * dgGrid.RowHeight);
        }

        private void svChannels_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {

        }

        /// <summary>
        /// Swallows wheel input so the header panel moves only with the grid and cannot drift out
        /// of line with its rows.
        /// </summary>
        private void svChannels_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Sets the campaign range, fills the period-type picker and then builds the value options.
        /// It also drops cached data, so AssignDataValues must be called again afterwards. Throws
        /// when the end date is before the start.
        /// </summary>
        public void ConfigurePeriods(DateTime campaignStart, DateTime campaignEnd)
        {
            DateOnly startDate = DateOnly.FromDateTime(campaignStart);
            DateOnly endDate = DateOnly.FromDateTime(campaignEnd);
            if (endDate < startDate)
            {
                throw new ArgumentException("Campaign end cannot be before campaign start.");
            }

            // The ready flag is lowered and the updating flag raised so setting ItemsSource and
            // SelectedIndex does not trigger a refresh before the campaign range is stored.
            _overviewPeriodsReady = false;
            _overviewSourceData = null;
            _overviewCampaignStart = startDate;
            _overviewCampaignEnd = endDate;
            _updatingOverviewPeriods = true;
            try
            {
                cbOverviewPeriod.ItemsSource = new[] { "Whole campaign", "Week", "Month" };
                cbOverviewPeriod.SelectedIndex = 0;
            }
            finally
            {
                _updatingOverviewPeriods = false;
            }

            _overviewPeriodsReady = true;
            RebuildOverviewPeriodOptions();
        }

        /// <summary>
        /// Changing the period type rebuilds the value list, selecting its first entry, and
        /// recomputes the rows.
        /// </summary>
        private void OverviewPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_overviewPeriodsReady || _updatingOverviewPeriods)
            {
                return;
            }

            RebuildOverviewPeriodOptions();
            RefreshOverviewPeriod();
        }

        private void OverviewPeriodValue_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_overviewPeriodsReady || _updatingOverviewPeriods)
            {
                return;
            }

            RefreshOverviewPeriod();
        }

        /// <summary>
        /// Rebuilds the value options for the chosen period type. Index 0 gives one whole-campaign
        /// range. Index 1 gives consecutive weeks, and any other index consecutive months; together
        /// they cover the campaign exactly once, with the first and last clipped to the campaign
        /// bounds.
        /// </summary>
        private void RebuildOverviewPeriodOptions()
        {
            List<OverviewPeriodOption> list = new List<OverviewPeriodOption>();
            int selectedIndex = cbOverviewPeriod.SelectedIndex;
            if (selectedIndex == 0)
            {
                list.Add(new OverviewPeriodOption
                {
                    Label = "All dates",
                    Start = _overviewCampaignStart,
                    End = _overviewCampaignEnd
                });
            }
            else
            {
                for (DateOnly periodStart = _overviewCampaignStart; periodStart <= _overviewCampaignEnd;)
                {
                    DateOnly end;
                    string label;
                    if (selectedIndex == 1)
                    {
                        // Maps Monday to 0 and Sunday to 6, so weeks run Monday to Sunday.
                        // Example: a Wednesday gives 2, so its week ends 4 days later, or at the
                        // campaign end if that is sooner.
                        int weekdayIndex = ((int)periodStart.DayOfWeek + 6) % 7;
                        int daysToSunday = 6 - weekdayIndex;
                        int daysToCampaignEnd = _overviewCampaignEnd.DayNumber - periodStart.DayNumber;
                        end = periodStart.AddDays(Math.Min(daysToSunday, daysToCampaignEnd));
                        DateTime dateTime = periodStart.ToDateTime(TimeOnly.MinValue);
                        // The ISO year is paired with the ISO week, since near the new year it can
                        // differ from the calendar year of the start date.
                        label = $"Week {ISOWeek.GetWeekOfYear(dateTime)}, {ISOWeek.GetYear(dateTime)}";
                    }
                    else
                    {
                        // A month period ends on the month's last day unless the campaign ends
                        // earlier; its label is the month name and year in the current culture.
                        DateOnly monthEnd = new DateOnly(periodStart.Year, periodStart.Month, DateTime.DaysInMonth(periodStart.Year, periodStart.Month));
                        end = ((monthEnd < _overviewCampaignEnd) ? monthEnd : _overviewCampaignEnd);
                        label = periodStart.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
                    }

                    list.Add(new OverviewPeriodOption
                    {
                        Label = label,
                        Start = periodStart,
                        End = end
                    });
                    // Stops once a period reaches the campaign end; otherwise the next one starts
                    // the day after, so periods neither overlap nor leave gaps.
                    if (end == _overviewCampaignEnd)
                    {
                        break;
                    }

                    periodStart = end.AddDays(1);
                }
            }

            // Replacing items and selection is guarded so the value picker's SelectionChanged does
            // not trigger a second recompute. The picker is disabled for the whole campaign, which
            // has a single fixed option.
            _updatingOverviewPeriods = true;
            try
            {
                cbOverviewPeriodValue.ItemsSource = list;
                cbOverviewPeriodValue.SelectedIndex = ((list.Count > 0) ? 0 : (-1));
                cbOverviewPeriodValue.IsEnabled = selectedIndex != 0;
            }
            finally
            {
                _updatingOverviewPeriods = false;
            }
        }

        /// <summary>
        /// Recomputes and rebinds only after ConfigurePeriods and AssignDataValues have both run.
        /// </summary>
        private void RefreshOverviewPeriod()
        {
            if (_overviewPeriodsReady && _overviewSourceData != null)
            {
                TransformData(_overviewSourceData, _overviewUseDelta);
                BindDataValues();
            }
        }

        /// <summary>
        /// Adds up one channel's spot goals with SpotGoals' + operator over the dates to show.
        /// Empty input gives a new, empty SpotGoals.
        /// </summary>
        private SpotGoals GetOverviewPeriodTotals(Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>> dateData)
        {
            SpotGoals spotGoals = new SpotGoals();
            if (dateData.Count == 0)
            {
                return spotGoals;
            }

            // Before ConfigurePeriods only the bucket under the latest date is summed.
            if (!_overviewPeriodsReady)
            {
                foreach (SpotGoals goals in dateData[dateData.Keys.Max()].Values)
                {
                    spotGoals += goals;
                }

                return spotGoals;
            }

            // With no option selected, the whole campaign range is used.
            OverviewPeriodOption overviewPeriodOption = cbOverviewPeriodValue.SelectedItem as OverviewPeriodOption;
            DateOnly periodStart = overviewPeriodOption?.Start ?? _overviewCampaignStart;
            DateOnly periodEnd = overviewPeriodOption?.End ?? _overviewCampaignEnd;
            // In whole-campaign mode, a bucket keyed to the day after the campaign end is used
            // alone, in place of the daily buckets. The MaxValue check keeps AddDays(1) from going
            // past the last date DateOnly can hold.
            if (cbOverviewPeriod.SelectedIndex == 0 && _overviewCampaignEnd < DateOnly.MaxValue && dateData.TryGetValue(_overviewCampaignEnd.AddDays(1), out var totalsBucket))
            {
                foreach (SpotGoals goals in totalsBucket.Values)
                {
                    spotGoals += goals;
                }

                return spotGoals;
            }

            // Otherwise every bucket from periodStart to periodEnd inclusive is added. Example: a
            // week running Monday to Sunday takes whichever of its seven daily buckets are
            // present.
            foreach (KeyValuePair<DateOnly, Dictionary<SpotDTO, SpotGoals>> dateEntry in dateData)
            {
                if (!(dateEntry.Key < periodStart) && !(dateEntry.Key > periodEnd))
                {
                    foreach (SpotGoals goals in dateEntry.Value.Values)
                    {
                        spotGoals += goals;
                    }
                }
            }

            return spotGoals;
        }
    }
}
