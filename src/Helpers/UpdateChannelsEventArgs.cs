/*
 * Event data describing a channel change as three lists of channel ids: those to delete, to add
 * and to update.
 */
using System.Collections.Generic;

namespace CampaignEditor.Helpers
{
    public class UpdateChannelsEventArgs
    {
        /// <summary>
        /// The constructor replaces these initial empty lists with its arguments, so a null
        /// argument leaves a null field. The fields stay public and writable.
        /// </summary>
        public List<int> channelsToDelete = new List<int>();
        public List<int> channelsToAdd = new List<int>();
        public List<int> channelsToUpdate = new List<int>();

        public UpdateChannelsEventArgs(List<int> channelsToDelete, List<int> channelsToAdd, List<int> channelsToUpdate)
        {
            this.channelsToDelete = channelsToDelete;
            this.channelsToAdd = channelsToAdd;
            this.channelsToUpdate = channelsToUpdate;
        }
    }
}
