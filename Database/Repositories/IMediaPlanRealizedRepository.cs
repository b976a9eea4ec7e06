/*
 * Contract listing the realized media plan rows of a campaign.
 */
namespace Database.Repositories
{
    using Database.Entities;
    public interface IMediaPlanRealizedRepository
    {
        Task<IEnumerable<MediaPlanRealized>> GetAllMediaPlansRealizedByCmpid(int cmpid);
    }
}
