/*
 * Shows the channel groups in an editable list, with national groups first and then higher
 * priority first. Any property change on a group is immediately sent to the controller as an
 * update. Priority keystrokes are filtered so the field can only hold a whole number from 0 to 99.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Helpers;
using Database.DTOs.ChannelGroupDTO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for GroupChannelsModify.xaml
    /// </summary>
    public partial class GroupChannelsModify : Window
    {
        public ObservableRangeCollection<ChannelGroupDTO> ChannelGroups { get; set; } = new ObservableRangeCollection<ChannelGroupDTO>();

        ChannelGroupController _channelGroupController;
        private bool isEditing;

        public GroupChannelsModify(ChannelGroupController channelGroupController, IEnumerable<ChannelGroupDTO> channelGroups)
        {
            InitializeComponent();

            this.DataContext = this;
            _channelGroupController = channelGroupController;

            // Sorting a bool in descending order puts true first. Within each national or
            // non-national block, groups then run from the highest priority down.
            ChannelGroups.ReplaceRange(channelGroups.OrderByDescending(cg => cg.IsNational).ThenByDescending(cg => cg.Priority));


            foreach (var g in ChannelGroups)
            {
                // Every property change on a group triggers its own database update, so editing
                // two fields sends two updates.
                g.PropertyChanged += Group_PropertyChanged;

            }



        }

        /// <summary>
        /// The handler is async void, so the window does not wait for the update to finish.
        /// </summary>
        private async void Group_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is ChannelGroupDTO group)
            {
                await _channelGroupController.UpdateChannelGroup(new UpdateChannelGroupDTO(group));
            }
        }

        private void Priority_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int priority;

            // The typed text must parse as a number by itself, so letters and a lone minus sign
            // are rejected before any range check.
            if (!int.TryParse(e.Text, out priority))
            {
                e.Handled = true; // Non-numeric input, ignore it
                return;
            }

            TextBox textBox = sender as TextBox;
            // This builds the text as it would look after the keystroke, with the typed text
            // replacing any selection. For example, typing 3 after "12" gives "123", which is
            // rejected because it is 100 or more. Selecting the "1" in "12" and typing 5 gives
            // "52", which is accepted.
            if (int.TryParse(textBox!.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text), out priority))
            {
                e.Handled = (priority < 0 || priority >= 100); // valid range check
            }
            else
            {
                e.Handled = true; // Not valid number
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
