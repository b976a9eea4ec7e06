/*
 * Contract for per-channel confidence rows of a campaign, implemented by
 * CmpChnConfidenceRepository; deletes work for one channel or for every channel of a campaign.
 */
namespace Database.Repositories
{
    using Database.Entities;
    public interface ICmpChnConfidenceRepository
    {
        Task<bool> CreateCmpChnConfidence(CmpChnConfidence cmpChnConfidence);
        Task<IEnumerable<CmpChnConfidence>> GetAllCmpChnConfidences(int cmpid);
        Task<bool> UpdateCmpChnConfidence(CmpChnConfidence cmpChnConfidence);
        Task<bool> DeleteCmpChnConfidence(int cmpid, int chid);
        Task<bool> DeleteCmpChnConfidenceByCmpid(int cmpid);
    }
}
