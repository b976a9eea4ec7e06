/*
 * EventArgs subclass carrying a pricelist DTO and a flag that defaults to false. Unlike the
 * pricelist, the flag can still be changed after construction.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.PricelistDTO;
using System;

namespace CampaignEditor.Helpers
{
    public class UpdatePricelistEventArgs : EventArgs
    {
        public PricelistDTO pricelist { get; private set; }
        public bool boolValue { get; set; }

        public UpdatePricelistEventArgs(PricelistDTO pricelist, bool boolValue = false)
        {
            this.pricelist = pricelist;
            this.boolValue = boolValue;
        }
    }
}   
