/*
 * Window for moving channels between an available list and an assigned list for one template, with
 * the caller reading SelectedChannelIds after it closes. Initialize loads every channel from the
 * repository, orders them by trimmed name and splits them by the given ids. The two observable
 * collections are the list views' item sources, so moving an item between collections updates both
 * lists. Save and Cancel set DialogResult so a ShowDialog caller can tell which was used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CampaignEditor.Controllers;
using Database.DTOs.ChannelDTO;
using Database.Repositories;

namespace CampaignEditor;

public partial class ChannelOrderTemplateChannelsWindow : Window
{
    private readonly ChannelController _channelController;
    private readonly ObservableCollection<ChannelDTO> _availableChannels = new();
    private readonly ObservableCollection<ChannelDTO> _assignedChannels = new();

    public ChannelOrderTemplateChannelsWindow(IChannelRepository channelRepository)
    {
        InitializeComponent();

        _channelController = new ChannelController(channelRepository);
        lvAvailable.ItemsSource = _availableChannels;
        lvAssigned.ItemsSource = _assignedChannels;
    }

    /// <summary>
    /// Built from the assigned collection on each read; ids passed to Initialize that match no
    /// loaded channel are not included.
    /// </summary>
    public IReadOnlyList<int> SelectedChannelIds =>
        _assignedChannels
            .Select(channel => channel.chid)
            .ToList();

    public async Task Initialize(string templateDisplayName, IEnumerable<int> assignedChannelIds)
    {
        tbTitle.Text = $"Channels for {templateDisplayName}";

        var selectedIds = assignedChannelIds
            .Distinct()
            .ToHashSet();

        var channels = (await _channelController.GetAllChannels())
            .OrderBy(channel => channel.chname?.Trim())
            .ToList();

        _availableChannels.Clear();
        _assignedChannels.Clear();

        foreach (var channel in channels)
        {
            if (selectedIds.Contains(channel.chid))
                _assignedChannels.Add(channel);
            else
                _availableChannels.Add(channel);
        }
    }

    private void btnAssign_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing an item from its source list changes
        // SelectedItems during the loop.
        foreach (var channel in lvAvailable.SelectedItems.Cast<ChannelDTO>().ToList())
        {
            _availableChannels.Remove(channel);
            InsertSorted(_assignedChannels, channel);
        }
    }

    private void btnUnassign_Click(object sender, RoutedEventArgs e)
    {
        foreach (var channel in lvAssigned.SelectedItems.Cast<ChannelDTO>().ToList())
        {
            _assignedChannels.Remove(channel);
            InsertSorted(_availableChannels, channel);
        }
    }

    private static void InsertSorted(ObservableCollection<ChannelDTO> collection, ChannelDTO channel)
    {
        var channelName = channel.chname?.Trim() ?? string.Empty;
        var index = 0;

        // Scans to the first entry whose trimmed name is not less than the new one, ignoring case;
        // inserting there keeps the list alphabetical, so adding Beta to Alpha, Gamma lands at
        // index 1.
        while (index < collection.Count &&
               string.Compare(collection[index].chname?.Trim(), channelName, StringComparison.CurrentCultureIgnoreCase) < 0)
        {
            index++;
        }

        collection.Insert(index, channel);
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
