/*
 * Contract for reading campaigns by id or by client, updating one from a separate update DTO, and
 * creating one with an int result.
 */
namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO;
    public interface ICampaignRepository
    {
        Task<CampaignDTO?> GetCampaignById(int cmpid);
        Task<IEnumerable<CampaignDTO>> GetCampaignsByClientId(int clid);
        Task<bool> UpdateCampaign(UpdateCampaignDTO campaignDTO);
        Task<int> CreateCampaign(CampaignDTO campaignDTO);
    }
}
