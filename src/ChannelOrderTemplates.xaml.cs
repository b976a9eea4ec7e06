/*
 * Edits channel order templates grouped by name. Initialize loads every stored template, the links
 * between templates and channels, and the channel list, and adds one group control per distinct
 * name. Each group control reaches back through events, hooked as it is added, to pick channels in
 * a dialog and to open a template file. Saving walks the group controls in display order, collects
 * their file rows, and for each name writes the templates, deletes stored ones no longer listed
 * and rebuilds their channel links. Initialize has to run before any group appears, and it can run
 * again because it clears the panel and list first.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Helpers;
using CampaignEditor.Orders;
using CampaignEditor.Orders.Models;
using CampaignEditor.StartupHelpers;
using CampaignEditor.UserControls;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelTemplateDTO;
using Database.DTOs.TemplateGroupDTO;
using Database.Repositories;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for ChannelOrderTemplates.xaml
    /// </summary>
    public partial class ChannelOrderTemplates : Window
    {
        private readonly ChannelTemplateController _channelTemplateController;
        private readonly TemplateGroupController _templateGroupController;
        private readonly ChannelController _channelController;
        private readonly IAbstractFactory<ChannelOrderTemplateChannelsWindow> _factoryChannelsWindow;
        private readonly OrderTemplateStorageService _storageService;
        /// <summary>
        /// Group controls in the same order as they sit in spGroups; SaveAllGroups reads only this
        /// list, so a control added to the panel but not here would never be saved.
        /// </summary>
        private readonly List<ChannelOrderTemplateGroupItem> _groupItems = new();

        public ChannelOrderTemplates(
            IChannelTemplateRepository channelTemplateRepository,
            ITemplateGroupRepository templateGroupRepository,
            IChannelRepository channelRepository,
            IAbstractFactory<ChannelOrderTemplateChannelsWindow> factoryChannelsWindow,
            OrderTemplateStorageService storageService)
        {
            InitializeComponent();

            _channelTemplateController = new ChannelTemplateController(channelTemplateRepository);
            _templateGroupController = new TemplateGroupController(templateGroupRepository);
            _channelController = new ChannelController(channelRepository);

            _factoryChannelsWindow = factoryChannelsWindow;
            _storageService = storageService;
        }

        public async Task Initialize()
        {
            // Clearing both the panel and the list keeps them in step when Initialize runs again,
            // so old controls are neither shown nor saved twice.
            spGroups.Children.Clear();
            _groupItems.Clear();

            var allTemplates = (await _channelTemplateController.GetAllChannelTemplates()).ToList();
            var allTemplateGroups = (await _templateGroupController.GetAllTemplateGroups()).ToList();
            // Keyed by chid so the loop below can turn each linked channel id into its name.
            var allChannels = (await _channelController.GetAllChannels())
                .ToDictionary(channel => channel.chid);

            // Names are the trimmed stored names plus the catalog keys, with blanks dropped,
            // case-only duplicates collapsed to the first spelling seen, and the result sorted
            // ignoring case. Example: stored ' Alpha' and 'alpha' with catalog key 'Beta' give two
            // groups, one for the alpha spelling met first and one for 'Beta'; both stored
            // templates then fall into the first group.
            var templateNames = allTemplates
                .Select(template => template.name?.Trim() ?? string.Empty)
                // Every template of the catalog gets a group, so its first file can be entered.
                .Concat(OrderTemplateCatalog.Definitions.Select(definition => definition.Key))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var templateName in templateNames)
            {
                // The match uses the trimmed stored name, so a template whose name has leading
                // or trailing spaces lands in the group its trimmed name created.
                var templatesForDefinition = allTemplates
                    .Where(template => string.Equals(template.name?.Trim(), templateName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var relatedTemplateIds = templatesForDefinition
                    .Select(template => template.id)
                    .ToHashSet();

                // Channel ids come from the links of every template in the group and are
                // deduplicated, so a channel linked to several files of the same name appears
                // once.
                var channelIds = allTemplateGroups
                    .Where(templateGroup => relatedTemplateIds.Contains(templateGroup.templateid))
                    .Select(templateGroup => templateGroup.chid)
                    .Distinct()
                    .ToList();

                // Ids with no matching channel stay in channelIds but get no name, so the group
                // keeps the link while its summary leaves it out.
                var channelNames = channelIds
                    .Where(chid => allChannels.ContainsKey(chid))
                    .Select(chid => allChannels[chid].chname?.Trim() ?? string.Empty)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList();

                AddGroupItem(templateName, templatesForDefinition, channelIds, channelNames);
            }
        }

        /// <summary>
        /// Opens the channel picker for the group that raised the event, seeded with its name and
        /// current ids. Only a dialog result of true changes the group; the channel list is then
        /// read again to turn the chosen ids into names, with unknown ids kept but unnamed as in
        /// Initialize.
        /// </summary>
        private async void GroupItem_ChannelsRequested(object? sender, System.EventArgs e)
        {
            if (sender is not ChannelOrderTemplateGroupItem groupItem)
            {
                return;
            }

            var window = _factoryChannelsWindow.Create();
            window.Owner = this;
            await window.Initialize(groupItem.TemplateDisplayName, groupItem.AssignedChannelIds);

            if (DialogHelper.ShowDialog(window, this) == true)
            {
                var allChannels = (await _channelController.GetAllChannels())
                    .ToDictionary(channel => channel.chid);

                var channelNames = window.SelectedChannelIds
                    .Where(chid => allChannels.ContainsKey(chid))
                    .Select(chid => allChannels[chid].chname?.Trim() ?? string.Empty)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList();

                groupItem.SetAssignedChannels(window.SelectedChannelIds, channelNames);
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay off during the save so neither a second save nor Cancel can start
            // mid-write; finally turns them back on whether the save failed or not.
            btnSave.IsEnabled = false;
            btnCancel.IsEnabled = false;

            try
            {
                await SaveAllGroups();
                MessageBox.Show("Channel order templates saved successfully.",
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // The window closes only after every group has saved; on an error it stays open
                // with the edits in place.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error while saving channel order templates.\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSave.IsEnabled = true;
                btnCancel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Groups are saved one after another. The first group with no name or with rows that fail
        /// to collect throws, and by then the save calls for earlier groups have already been made
        /// while later groups are left untouched.
        /// </summary>
        private async Task SaveAllGroups()
        {
            foreach (var groupItem in _groupItems)
            {
                if (string.IsNullOrWhiteSpace(groupItem.TemplateKey))
                {
                    throw new InvalidOperationException("Every template group must have a name.");
                }

                if (!groupItem.TryCollectRows(out var rows, out var errorMessage))
                {
                    throw new InvalidOperationException(errorMessage);
                }

                await SaveGroup(groupItem.TemplateKey, rows, groupItem.AssignedChannelIds);
            }
        }

        /// <summary>
        /// Brings the stored templates of one name in line with the rows. Rows with an id are
        /// updated, the others are created and the new id is written back onto the row. Stored
        /// templates of the name that were not kept are deleted, and each kept template's channel
        /// links are replaced. Example: stored ids 4 and 7, a row with id 4 and a new row created
        /// as 9, channels {3, 1, 3}: 7 is deleted, and 4 and 9 are each linked to channels 1 and 3.
        /// </summary>
        private async Task SaveGroup(
            string templateKey,
            List<OrderTemplateEditorRowState> rows,
            IReadOnlyList<int> assignedChannelIds)
        {
            // Read before any writes, so templates created in the loop below are absent from this
            // list and the cleanup cannot delete them.
            var existingTemplates = (await _channelTemplateController.GetChannelTemplatesByName(templateKey)).ToList();
            var keptTemplateIds = new List<int>();

            foreach (var row in rows)
            {
                if (row.TemplateId.HasValue)
                {
                    await _channelTemplateController.UpdateChannelTemplate(new UpdateChannelTemplateDTO(
                        row.TemplateId.Value,
                        templateKey,
                        row.TemplateDate,
                        row.FileName,
                        row.FileData,
                        row.TemplateType));

                    keptTemplateIds.Add(row.TemplateId.Value);
                    continue;
                }

                var createdTemplate = await _channelTemplateController.CreateChannelTemplate(new CreateChannelTemplateDTO(
                    templateKey,
                    row.TemplateDate,
                    row.FileName,
                    row.FileData,
                    row.TemplateType));

                keptTemplateIds.Add(createdTemplate.id);
                row.TemplateId = createdTemplate.id;
            }

            foreach (var removedTemplate in existingTemplates
                         .Where(template => !keptTemplateIds.Contains(template.id))
                         .ToList())
            {
                await _channelTemplateController.DeleteChannelTemplate(removedTemplate.id);
            }

            foreach (var templateId in keptTemplateIds)
            {
                // Old links are cleared first so a channel taken off the group also loses its link
                // to this template.
                await _templateGroupController.DeleteTemplateGroupsByTemplateId(templateId);

                foreach (var channelId in assignedChannelIds.Distinct().OrderBy(id => id))
                {
                    await _templateGroupController.CreateTemplateGroup(new CreateTemplateGroupDTO(
                        templateId,
                        channelId));
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Initialize runs before LoadTemplates and SetAssignedChannels so the control already has
        /// its trimmed name, and both handlers are attached before the control joins the panel.
        /// </summary>
        private void AddGroupItem(
            string templateName,
            IEnumerable<ChannelTemplateDTO> templates,
            IEnumerable<int> assignedChannelIds,
            IEnumerable<string> assignedChannelNames)
        {
            var groupItem = new ChannelOrderTemplateGroupItem();
            groupItem.Initialize(templateName);
            groupItem.ChannelsRequested += GroupItem_ChannelsRequested;
            groupItem.TemplateViewRequested += GroupItem_TemplateViewRequested;
            groupItem.LoadTemplates(templates);
            groupItem.SetAssignedChannels(assignedChannelIds, assignedChannelNames);

            _groupItems.Add(groupItem);
            spGroups.Children.Add(groupItem);
        }

        /// <summary>
        /// Asks the entry for its file name and bytes; if it has none, its own message is shown as
        /// information. Otherwise the storage service writes the bytes out and the returned path is
        /// opened with shell execute, so the system's program for that file type opens it. Any
        /// exception from either step is shown in a message instead of leaving the handler.
        /// </summary>
        private void GroupItem_TemplateViewRequested(object? sender, ChannelOrderTemplateEntryItem item)
        {
            try
            {
                if (!item.TryGetTemplateFile(out var fileName, out var fileData, out var errorMessage))
                {
                    MessageBox.Show(errorMessage, "View template", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var materializedFilePath = _storageService.MaterializeTemplateFile(fileName, fileData);
                Process.Start(new ProcessStartInfo
                {
                    FileName = materializedFilePath,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show($"Unable to open template.\n{exception.Message}",
                    "View template", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
