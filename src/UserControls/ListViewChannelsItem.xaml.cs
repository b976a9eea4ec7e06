/*
 * Shows channels and groups in two list views, one visible at a time, with a button that swaps
 * between them and another that selects or clears all items. The caption of the select button
 * doubles as its state, and the selection handlers of both lists keep it in step.
 */
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls;

public partial class ListViewChannelsItem : UserControl
{
    private enum SlectedListView
    {
        Channels = 0,
        Groups = 1
    }

    /// <summary>
    /// Tracks which list is visible; it starts on channels, so the first toggle switches to groups.
    /// </summary>
    private SlectedListView selectedListView = SlectedListView.Channels;

    /// <summary>
    /// Exposes the lists so a host can read their selections.
    /// </summary>
    public ListView LvChannels
    {
        get => lvChannels;
    }

    public ListView LvGroups
    { 
        get => lvGroups;
    }

    public ListViewChannelsItem()
    {
        InitializeComponent();
    }

    private void btnSelectChannels_Click(object sender, RoutedEventArgs e)
    {
        // Deselect all if all items are selected
        if (lvChannels.SelectedItems.Count == lvChannels.Items.Count)
        {
            lvChannels.UnselectAll();
            lvGroups.UnselectAll();
            btnSelectChannels.Content = "Select All";
        }
        // else Select all
        else
        {
            lvChannels.SelectAll();
            lvGroups.SelectAll();
            btnSelectChannels.Content = "Unselect All";
        }
    }

    private void btnShowListView_Click(object sender, RoutedEventArgs e)
    {
        // Both lists are cleared before switching, so no hidden selection carries over.
        lvChannels.UnselectAll();
        lvGroups.UnselectAll();

        if (selectedListView.Equals(SlectedListView.Channels))
        {
            selectedListView = SlectedListView.Groups;
            lvChannels.Visibility = Visibility.Collapsed;
            lvGroups.Visibility = Visibility.Visible;
            btnShowListView.Content = "Show Channels";
        }
        else
        {
            selectedListView = SlectedListView.Channels;
            lvGroups.Visibility = Visibility.Collapsed;
            lvChannels.Visibility = Visibility.Visible;
            btnShowListView.Content = "Show Groups";
        }
    }

    private void lvChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reaching full selection by hand changes the caption to offer clearing; a partial
        // selection turns it back to Select All only if it currently reads Unselect All.
        if (lvChannels.SelectedItems.Count == lvChannels.Items.Count)
        {
            btnSelectChannels.Content = "Unselect All";
        }
        else
        {
            if (btnSelectChannels.Content.ToString() == "Unselect All")
            {
                btnSelectChannels.Content = "Select All";
            }
        }
    }

    private void lvGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same rule as for channels, applied to the group list, and it writes the same button's
        // caption.
        if (lvGroups.SelectedItems.Count == lvGroups.Items.Count)
        {
            btnSelectChannels.Content = "Unselect All";
        }
        else
        {
            if (btnSelectChannels.Content.ToString() == "Unselect All")
            {
                btnSelectChannels.Content = "Select All";
            }
        }
    }
}
