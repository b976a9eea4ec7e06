/*
 * Shows misrealized media plan entries in a grid whose channel column shows channel names instead
 * of ids. After construction Initialize must be awaited: it looks up each distinct channel id,
 * builds an id-to-name map, binds the second column through a converter using that map, and only
 * then sets the grid's items.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Converters;
using Database.DTOs.ChannelDTO;
using Database.Entities;
using Database.Repositories;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CampaignEditor
{
    public partial class Misrealizations : Window
    {
        private ChannelController _channelController;

        public Misrealizations(IChannelRepository channelRepository)
        {
            InitializeComponent();

            _channelController = new ChannelController(channelRepository);
        }

        public async Task Initialize(IEnumerable<MediaPlanRealized> misrealizations)
        {
            var chrdsidChannelNameDict = new Dictionary<int, string>();

            // Distinct gives one lookup per channel; null ids and ids with no matching channel are
            // left out of the map.
            foreach (var chrdsid in misrealizations.Select(mpr => mpr.chid).Distinct())
            {
                if (chrdsid != null)
                {
                    var channel = await _channelController.GetChannelByChrdsid((int)chrdsid);
                    if (channel != null)
                    {
                        chrdsidChannelNameDict[(int)chrdsid] = channel.chname.Trim();
                    }
                }
            }

            var converter = new IntStringDictionaryConverter
            {
                MappingDictionary = chrdsidChannelNameDict
            };

            var bindingChrdsid = new Binding(nameof(MediaPlanRealized.chid))
            {
                Converter = converter
            };

            // The column is found by position, so the second column must stay the channel text
            // column, otherwise the name binding is not applied.
            if (dgMisrealizations.Columns[1] is DataGridTextColumn colChannel)
            {
                colChannel.Binding = bindingChrdsid;
            }

            dgMisrealizations.ItemsSource = misrealizations;
        }

        #region EventHandler
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }
}
