namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO; using Database.DTOs.ChannelDTO; using Database.DTOs.ChannelGroupDTO; using Database.DTOs.ChannelTemplateDTO;
    using Database.DTOs.ClientDTO; using Database.DTOs.CmpVersionsDTO; using Database.DTOs.CPPValuesDTO; using Database.DTOs.ExchangeRateDTO;
    using Database.DTOs.TargetDTO; using Database.DTOs.TemplateGroupDTO; using Database.DTOs.UserClients; using Database.DTOs.UserSessionDTO;
    using Database.DTOs.UsrCmpPermissionsDTO; using Database.Entities;
    public interface ICampaignRepository
    {
        Task<CampaignDTO?> GetCampaignById(int cmpid);
        Task<IEnumerable<CampaignDTO>> GetCampaignsByClientId(int clid);
        Task<bool> UpdateCampaign(UpdateCampaignDTO campaignDTO);
        Task<int> CreateCampaign(CampaignDTO campaignDTO);
    }
}
