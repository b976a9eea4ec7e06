namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO; using Database.DTOs.ChannelDTO; using Database.DTOs.ChannelGroupDTO; using Database.DTOs.ChannelTemplateDTO;
    using Database.DTOs.ClientDTO; using Database.DTOs.CmpVersionsDTO; using Database.DTOs.CPPValuesDTO; using Database.DTOs.ExchangeRateDTO;
    using Database.DTOs.TargetDTO; using Database.DTOs.TemplateGroupDTO; using Database.DTOs.UserClients; using Database.DTOs.UserSessionDTO;
    using Database.DTOs.UsrCmpPermissionsDTO; using Database.Entities;
    public interface ICmpVersionsRepository
    {
        Task<bool> CreateCmpVersions(int cmpid, int version, bool isApproved, bool isSent, string notes = "", bool recalculateSeasonality = true);
        Task<bool> DeleteCmpVersions(int cmpid, int version);
        Task<bool> DeleteAllCampaignCmpVersions(int cmpid);
        Task<int?> GetLatestApprovedVersion(int cmpid);
        Task<int?> GetLatestSentVersion(int cmpid);
        Task<int?> GetLatestVersion(int cmpid);
        Task<bool> GetRecalculateSeasonality(int cmpid, int version);
        Task<bool> UpdateRecalculateSeasonality(int cmpid, int version, bool value);
        Task<bool> UpdateCmpVersions(CmpVersionsDTO cmpVersions);
        Task<IEnumerable<CmpVersionsDTO>> GetCampaignVersions(int cmpid);
    }
}
