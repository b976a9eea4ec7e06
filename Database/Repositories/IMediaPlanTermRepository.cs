/*
 * Contract reading the terms of all media plans of one campaign version and updating a single
 * term.
 */
namespace Database.Repositories
{
    using Database.Entities;
    public interface IMediaPlanTermRepository
    {
        Task<IEnumerable<MediaPlanTerm>> GetAllMediaPlanTermsByCmpid(int cmpid, int version);
        Task<bool> UpdateMediaPlanTerm(MediaPlanTerm mediaPlanTerm);
    }
}
