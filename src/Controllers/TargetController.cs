/*
 * Forwards target calls to the repository and returns a created target as stored, by reading it
 * back with the new id.
 */
using Database.DTOs.TargetDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    /// <summary>
    /// Forwards target calls to the repository; a created target is read back whole.
    /// </summary>
    public class TargetController
    {
        private readonly ITargetRepository _repository;

        public TargetController(ITargetRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<TargetDTO?> CreateTarget(CreateTargetDTO targetDTO)
        {
            // The create runs to completion before the read starts, because the read needs the id
            // it returns.
            int id = await _repository.CreateTarget(targetDTO);
            return await _repository.GetTargetById(id);
        }

        public async Task<bool> UpdateTarget(UpdateTargetDTO targetDTO)
        {
            return await _repository.UpdateTarget(targetDTO);
        }
    }
}
