/*
 * Contract reading the media plans of one campaign version and updating a single plan.
 */
namespace Database.Repositories
{
    using Database.Entities;
    public interface IMediaPlanRepository
    {
        Task<IEnumerable<MediaPlan>> GetAllMediaPlansByCmpid(int cmpid, int version);
        Task<bool> UpdateMediaPlan(MediaPlan mediaPlan);
    }
}
