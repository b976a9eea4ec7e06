/*
 * Event data carrying one campaign DTO, set in the constructor and read-only to outside code.
 */
using Database.DTOs.CampaignDTO;
using Database.Entities;

namespace CampaignEditor.Helpers
{
    public class UpdateCampaignEventArgs
    {
        public CampaignDTO Campaign { get; private set; }
        public UpdateCampaignEventArgs(CampaignDTO campaign)
        {
           this.Campaign = campaign;
        }
    }
}
