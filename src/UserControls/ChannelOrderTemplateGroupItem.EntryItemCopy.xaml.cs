/*
 * A group control that keeps its template file entries in a list mirrored by the spEntries panel,
 * with four handlers wired to each entry as it is added. Entries come from loaded templates, from
 * an open-file dialog or by copying an entry, and each one added by dialog or copy is passed up
 * through TemplateViewRequested so it opens at once. Channel ids and names are set from outside
 * and shown as a one-line summary. TryCollectRows turns the entries into save rows, reading file
 * bytes from disk when an entry only has a path and skipping entries that still have no bytes.
 */
using CampaignEditor.Helpers;
using CampaignEditor.Orders.Models;
using Database.DTOs.ChannelTemplateDTO;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    public partial class ChannelOrderTemplateGroupItem : UserControl
    {
        private readonly List<ChannelOrderTemplateEntryItem> _entryItems = new List<ChannelOrderTemplateEntryItem>();
        private List<int> _assignedChannelIds = new List<int>();
        /// <summary>
        /// Shown until a non-blank channel name is assigned; SetAssignedChannels falls back to it
        /// when the joined names are blank.
        /// </summary>
        private string _assignedChannelNames = "None";

        public string TemplateKey { get; private set; } = string.Empty;
        public string TemplateDisplayName { get; private set; } = string.Empty;

        public IReadOnlyList<int> AssignedChannelIds => _assignedChannelIds;
        public event EventHandler? ChannelsRequested;
        public event EventHandler<ChannelOrderTemplateEntryItem>? TemplateViewRequested;
        public event EventHandler<ChannelOrderTemplateGroupItem>? RemoveRequested;

        public ChannelOrderTemplateGroupItem()
        {
            InitializeComponent();
            // Called here so the summary text is filled before any channels are set.
            UpdateChanelsSummary();
        }

        public void Initialize(string templateName)
        {
            TemplateKey = (templateName ?? string.Empty).Trim();
            TemplateDisplayName = TemplateKey;
            txtGroupName.Text = TemplateDisplayName;
        }

        public void LoadTemplates(IEnumerable<ChannelTemplateDTO> templates)
        {
            // Newest date first, so the latest stored file sits at the top of the panel.
            foreach (var template in templates.OrderByDescending(template => template.date))
            {
                AddEntryToUi(template);
            }
        }

        public void SetAssignedChannels(IEnumerable<int> channelIds, IEnumerable<string> channelNames)
        {
            _assignedChannelIds = channelIds
                .Distinct()
                .OrderBy(id => id)
                .ToList();

            // Names are filtered for blanks, deduplicated ignoring case with the first spelling
            // kept, and joined with commas; for example 'A', 'a' and ' ' give 'A'.
            _assignedChannelNames = string.Join(", ",
                channelNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(System.StringComparer.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(_assignedChannelNames))
            {
                _assignedChannelNames = "None";
            }

            UpdateChanelsSummary();
        }

        public bool TryCollectRows(out List<OrderTemplateEditorRowState> rows, out string errorMessage)
        {
            rows = new List<OrderTemplateEditorRowState>();

            if (string.IsNullOrWhiteSpace(TemplateKey))
            {
                errorMessage = "Every template group must have a name.";
                return false;
            }

            foreach (var entryItem in _entryItems.ToList())
            {
                var fileData = entryItem.FileData;
                // An entry holding only a path gets its bytes read from disk here and stored back
                // on the entry; if the file is missing or the read throws, the entry counts as
                // having no data.
                if ((fileData == null || fileData.Length == 0)
                    && entryItem.HasTemplateFile(out string? fileName))
                {
                    var file = new FileInfo(fileName!);
                    if (file.Exists)
                    {
                        try
                        {
                            fileData = File.ReadAllBytes(file.FullName);
                            entryItem.SetSelectedTemplateFile(file.FullName, fileData);
                        }
                        catch
                        {
                            fileData = null;
                        }
                    }
                }

                // Entries without bytes are skipped rather than failing the collection, so an
                // empty entry never becomes a save row.
                if (fileData == null || fileData.Length == 0)
                {
                    continue;
                }

                // Every row takes the date from txtDate, type 0 and its own copy of the channel
                // ids; a null TemplateId makes the save create the template instead of updating
                // it.
                rows.Add(new OrderTemplateEditorRowState
                {
                    TemplateId = entryItem.DatabaseTemplateId,
                    TemplateKey = TemplateKey,
                    TemplateDate = ReadTemplateDate(),
                    FileName = entryItem.FileName,
                    FileData = fileData,
                    TemplateType = 0,
                    ChanIDs = _assignedChannelIds.ToList()
                });
            }

            errorMessage = string.Empty;
            return true;
        }

        private void btnChannels_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ChannelsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void btnAddTemplateFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "All supported templates|*.xlsx;*.xls;*.xlsm|Excel workbooks|*.xlsx;*.xls;*.xlsm|All files|*.*",
                Title = $"Select template file for '{TemplateDisplayName}'"
            };

            var dialogOwner = Window.GetWindow(this);
            var result = DialogHelper.ShowDialog(dialog, dialogOwner);

            if (result != true || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            var sourceFile = new FileInfo(dialog.FileName);
            // The bytes are read as soon as the file is picked, so the entry holds them even if
            // the file later moves; the full path becomes the entry's file name and the date is
            // today.
            var byteArray = File.ReadAllBytes(sourceFile.FullName);
            var entryItem = AddEntryToUi(new CreateChannelTemplateDTO(
                TemplateKey,
                DateTime.Today,
                sourceFile.FullName,
                byteArray,
                0));

            // Raising the view event right away opens the file just added.
            TemplateViewRequested?.Invoke(this, entryItem);
        }

        private ChannelOrderTemplateEntryItem AddEntryToUi(ChannelTemplateDTO template)
        {
            var item = new ChannelOrderTemplateEntryItem(template);
            item.ViewRequested += EntryItem_ViewRequested;
            item.CopyRequested += EntryItem_CopyRequested;
            item.UseForAllRequested += EntryItem_UseForAllRequested;
            item.DeleteRequested += EntryItem_DeleteRequested;

            _entryItems.Add(item);
            spEntries.Children.Add(item);

            return item;
        }

        private void EntryItem_ViewRequested(object? sender, ChannelOrderTemplateEntryItem e)
        {
            TemplateViewRequested?.Invoke(this, e);
        }

        private void EntryItem_CopyRequested(object? sender, ChannelOrderTemplateEntryItem e)
        {
            // The snapshot is dated today; a false result or a null request adds nothing.
            if (!e.TrySnapshot(DateTime.Today, out var request) || request == null)
            {
                return;
            }

            var copy = AddEntryToUi(new CreateChannelTemplateDTO(
                request.name,
                request.date,
                request.filename,
                request.data,
                request.type));

            TemplateViewRequested?.Invoke(this, copy);
        }

        private void EntryItem_UseForAllRequested(object? sender, ChannelOrderTemplateEntryItem e)
        {
            // Every entry, the source one included, gets the same file name and bytes.
            foreach (var entryItem in _entryItems)
            {
                entryItem.SetSelectedTemplateFile(e.FileName, e.FileData);
            }
        }

        private void EntryItem_DeleteRequested(object? sender, ChannelOrderTemplateEntryItem e)
        {
            // Removing from both the list and the panel keeps them in step, since TryCollectRows
            // reads only the list.
            _entryItems.Remove(e);
            _ = spEntries.Children.Remove(e);
        }

        private void UpdateChanelsSummary()
        {
            txtChanelsList.Text = "Chanels: " + _assignedChannelNames;
        }

        /// <summary>
        /// Parses txtDate in the current culture. On failure the box is reset to today in
        /// dd.MM.yyyy and the current date and time are returned, so later calls within the same
        /// collection read the reset text.
        /// </summary>
        private DateTime ReadTemplateDate()
        {
            if (DateTime.TryParse(txtDate.Text, out var templateDate))
            {
                return templateDate;
            }

            txtDate.Text = DateTime.Now.ToString("dd.MM.yyyy");
            return DateTime.Now;
        }
    }
}
