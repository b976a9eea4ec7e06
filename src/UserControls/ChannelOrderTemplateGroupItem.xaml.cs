/*
 * A group control whose template entries live in the lbTemplates list. Initialize sets up the list
 * and hooks its handlers. LoadTemplates treats the last list item as the add item, replaces
 * everything before it with the stored templates and puts it back at the end. Each entry's delete
 * and view clicks come back here, and view is passed up through TemplateViewRequested.
 * TryCollectRows asks every entry for its state and rejects the group when an entry reports a
 * message or when two rows share a date and type.
 */
using CampaignEditor.Orders.Models;
using Database.DTOs.ChannelTemplateDTO;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    public partial class ChannelOrderTemplateGroupItem : UserControl
    {
        private string _templateName = string.Empty;
        private readonly List<int> _assignedChannelIds = new();
        private readonly List<string> _assignedChannelNames = new();

        public event EventHandler ChannelsRequested;
        public event EventHandler<ChannelOrderTemplateEntryItem> TemplateViewRequested;

        public ChannelOrderTemplateGroupItem()
        {
            InitializeComponent();
        }

        public string TemplateKey => _templateName;

        public string TemplateDisplayName => _templateName;

        public IReadOnlyList<int> AssignedChannelIds => _assignedChannelIds;

        public void Initialize(string templateName)
        {
            _templateName = templateName?.Trim() ?? string.Empty;
            tbGroupName.Text = _templateName;

            // The list is set up first, and the last entry it then holds is hooked so its delete
            // and view clicks reach this control.
            lbTemplates.Initialize(new ChannelOrderTemplateEntryItem());
            lbTemplates.BtnAddClicked += LbTemplates_BtnAddClicked;
            HookTemplateItem(lbTemplates.GetItems().OfType<ChannelOrderTemplateEntryItem>().LastOrDefault());
            UpdateChannelSummary();
        }

        public void LoadTemplates(IEnumerable<ChannelTemplateDTO> templates)
        {
            // Needs at least one item, so Initialize has to run first; that last item is kept
            // aside and added back after the stored templates.
            var plusItem = lbTemplates.Items[lbTemplates.Items.Count - 1];
            lbTemplates.Items.Clear();

            // Oldest template date first, with ties broken by id for a stable order.
            foreach (var template in templates.OrderBy(template => template.templatedate).ThenBy(template => template.id))
            {
                ChannelOrderTemplateEntryItem item = new();
                item.Initialize(template);
                HookTemplateItem(item);
                lbTemplates.Items.Add(item);
            }

            // With no stored templates one empty entry is added, so the group always shows a row
            // to fill in.
            if (lbTemplates.Items.Count == 0)
            {
                ChannelOrderTemplateEntryItem defaultItem = new();
                defaultItem.Initialize();
                HookTemplateItem(defaultItem);
                lbTemplates.Items.Add(defaultItem);
            }

            lbTemplates.Items.Add(plusItem);
            lbTemplates.ResizeItems(lbTemplates.Items);
        }

        public void SetAssignedChannels(IEnumerable<int> channelIds, IEnumerable<string> channelNames)
        {
            _assignedChannelIds.Clear();
            _assignedChannelIds.AddRange(channelIds.Distinct().OrderBy(id => id));

            _assignedChannelNames.Clear();
            // Names are filtered for blanks, deduplicated and sorted ignoring case for the
            // tooltip.
            _assignedChannelNames.AddRange(channelNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

            UpdateChannelSummary();
        }

        public bool TryCollectRows(out List<OrderTemplateEditorRowState> rows, out string validationMessage)
        {
            rows = new List<OrderTemplateEditorRowState>();
            validationMessage = string.Empty;

            foreach (var item in lbTemplates.GetItems().OfType<ChannelOrderTemplateEntryItem>())
            {
                // A false result means the entry gives no row and is skipped; true with a message
                // counts as an error that stops the collection, with the group name put in front.
                if (!item.TryGetState(out var row, out var message))
                    continue;

                if (!string.IsNullOrWhiteSpace(message))
                {
                    validationMessage = $"{TemplateDisplayName}: {message}";
                    return false;
                }

                rows.Add(row);
            }

            // Rows sharing both date and type are rejected; for example, two rows on the same day
            // with type 0 are reported once as that date in dd.MM.yyyy followed by ' / 0'.
            var duplicates = rows.GroupBy(
                row => new { row.TemplateDate, row.TemplateType },
                row => row)
                .Where(group => group.Count() > 1)
                .Select(group => $"{group.Key.TemplateDate:dd.MM.yyyy} / {group.Key.TemplateType}")
                .ToList();

            if (duplicates.Count > 0)
            {
                validationMessage = $"{TemplateDisplayName}: duplicate template date/type combinations are not allowed.\n{string.Join(", ", duplicates)}";
                return false;
            }

            return true;
        }

        private void LbTemplates_BtnAddClicked(object sender, EventArgs e)
        {
            // After the list adds an entry, the last one is hooked so the new entry's clicks reach
            // this control.
            HookTemplateItem(lbTemplates.GetItems().OfType<ChannelOrderTemplateEntryItem>().LastOrDefault());
        }

        private void HookTemplateItem(ChannelOrderTemplateEntryItem item)
        {
            if (item == null)
                return;

            // Removing before adding means hooking the same item more than once still leaves one
            // handler per event.
            item.DeleteClicked -= TemplateItem_DeleteClicked;
            item.DeleteClicked += TemplateItem_DeleteClicked;
            item.ViewClicked -= TemplateItem_ViewClicked;
            item.ViewClicked += TemplateItem_ViewClicked;
        }

        private void TemplateItem_DeleteClicked(object sender, EventArgs e)
        {
            if (sender is not ChannelOrderTemplateEntryItem item)
                return;

            item.DeleteClicked -= TemplateItem_DeleteClicked;
            lbTemplates.Items.Remove(item);

            // A count of one means only the trailing add item is left, so a fresh empty entry goes
            // in front of it to keep one row to fill in.
            if (lbTemplates.Items.Count == 1)
            {
                ChannelOrderTemplateEntryItem defaultItem = new();
                defaultItem.Initialize();
                HookTemplateItem(defaultItem);
                lbTemplates.Items.Insert(0, defaultItem);
            }

            lbTemplates.ResizeItems(lbTemplates.Items);
        }

        private void TemplateItem_ViewClicked(object sender, EventArgs e)
        {
            if (sender is not ChannelOrderTemplateEntryItem item)
                return;

            TemplateViewRequested?.Invoke(this, item);
        }

        private void UpdateChannelSummary()
        {
            var count = _assignedChannelIds.Count;
            // Only a count of exactly one is singular; zero reads '0 channels assigned'.
            tbChannelSummary.Text = count == 1
                ? "1 channel assigned"
                : $"{count} channels assigned";

            // The tooltip lists the sorted names, one per line.
            tbChannelSummary.ToolTip = _assignedChannelNames.Count == 0
                ? "No channels assigned."
                : string.Join(Environment.NewLine, _assignedChannelNames);
        }

        private void btnChannels_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ChannelsRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
