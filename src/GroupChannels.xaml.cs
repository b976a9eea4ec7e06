using CampaignEditor.Controllers;
using CampaignEditor.Helpers;
using Database.DTOs.ChannelGroupDTO;
using Database.Repositories;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// Lists the channel groups; Modify opens GroupChannelsModify, which saves each change at once.
    /// </summary>
    public partial class GroupChannels : Window
    {
        private readonly ChannelGroupController _channelGroupController;
        private List<ChannelGroupDTO> _channelGroups = new();

        public GroupChannels(IChannelGroupRepository channelGroupRepository)
        {
            InitializeComponent();
            _channelGroupController = new ChannelGroupController(channelGroupRepository);
        }

        /// <summary>
        /// Loads the global channel groups, the ones every campaign shares.
        /// </summary>
        public async Task InitializeGlobal()
        {
            _channelGroups = (await _channelGroupController.GetAllChannelGroups())
                .OrderBy(group => group.chgrname.Trim())
                .ToList();
            lvGroups.ItemsSource = _channelGroups;
        }

        private void btnModify_Click(object sender, RoutedEventArgs e)
        {
            // The selected groups, or all of them when none is selected.
            var groups = lvGroups.SelectedItems.Count > 0
                ? lvGroups.SelectedItems.Cast<ChannelGroupDTO>().ToList()
                : _channelGroups;

            DialogHelper.ShowDialog(new GroupChannelsModify(_channelGroupController, groups), this);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
