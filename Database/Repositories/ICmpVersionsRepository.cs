/*
 * Contract for campaign version rows, implemented by CmpVersionsRepository, with flags for
 * approval, sending and seasonality recalculation.
 */
namespace Database.Repositories
{
    using Database.DTOs.CmpVersionsDTO;
    public interface ICmpVersionsRepository
    {
        Task<bool> CreateCmpVersions(int cmpid, int version, bool isApproved, bool isSent, string notes = "", bool recalculateSeasonality = true);
        Task<bool> DeleteCmpVersions(int cmpid, int version);
        Task<bool> DeleteAllCampaignCmpVersions(int cmpid);
        /// <summary>
        /// The three latest-version lookups yield null when no version qualifies.
        /// </summary>
        Task<int?> GetLatestApprovedVersion(int cmpid);
        Task<int?> GetLatestSentVersion(int cmpid);
        Task<int?> GetLatestVersion(int cmpid);
        /// <summary>
        /// False both for a missing version and for a stored false.
        /// </summary>
        Task<bool> GetRecalculateSeasonality(int cmpid, int version);
        Task<bool> UpdateRecalculateSeasonality(int cmpid, int version, bool value);
        Task<bool> UpdateCmpVersions(CmpVersionsDTO cmpVersions);
        Task<IEnumerable<CmpVersionsDTO>> GetCampaignVersions(int cmpid);
    }
}
