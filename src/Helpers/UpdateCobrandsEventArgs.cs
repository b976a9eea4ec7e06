/*
 * Event data carrying a set of cobrand DTOs, assigned in the constructor and read-only to outside
 * code afterwards.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.CobrandDTO;
using System.Collections.Generic;

namespace CampaignEditor.Helpers
{
    public class UpdateCobrandsEventArgs
    {
        public IEnumerable<CobrandDTO> Cobrands { get; private set; }

        public UpdateCobrandsEventArgs(IEnumerable<CobrandDTO> cobrands)
        {
            this.Cobrands = cobrands;
        }
    }
}
