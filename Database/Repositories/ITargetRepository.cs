/*
 * Contract to create a target with an int result, read one by id and update it.
 */
namespace Database.Repositories
{
    using Database.DTOs.TargetDTO;
    public interface ITargetRepository
    {
        Task<int> CreateTarget(CreateTargetDTO targetDTO);
        Task<TargetDTO?> GetTargetById(int targid);
        Task<bool> UpdateTarget(UpdateTargetDTO targetDTO);
    }
}
