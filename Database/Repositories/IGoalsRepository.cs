/*
 * Contract reading a campaign's goals, nullable when it has none.
 */
namespace Database.Repositories
{
    using Database.DTOs.GoalsDTO;
    public interface IGoalsRepository
    {
        Task<GoalsDTO?> GetGoalsByCmpid(int cmpid);
    }
}
