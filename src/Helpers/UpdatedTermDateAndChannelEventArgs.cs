/*
 * Event data pairing a calendar date, without a time of day, with a channel DTO. Both are fixed
 * after construction.
 */
using System;

namespace CampaignEditor.Helpers
{
    public class UpdatedTermDateAndChannelEventArgs
    {
        public DateOnly Date { get; private set; }
        public Database.DTOs.ChannelDTO.ChannelDTO Channel { get; private set; }

        public UpdatedTermDateAndChannelEventArgs(DateOnly date,Database.DTOs.ChannelDTO.ChannelDTO channel)
        { 
            Date = date;
            Channel = channel;
        }

    }
}
