using Database.DTOs.TemplateGroupDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    public class TemplateGroupController
    {
        private readonly ITemplateGroupRepository _repository;

        public TemplateGroupController(ITemplateGroupRepository repository)
        {
            // Fails at construction instead of at the first call; no method here checks the
            // repository for null again.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Creats a TemplateGroup
        /// </summary>
        /// <param name="templateGroupDTO"></param>
        /// <returns>The created template group</returns>
        public async Task<TemplateGroupDTO> CreateTemplateGroup(CreateTemplateGroupDTO templateGroupDTO)
        {
            // The group is read back by its new ID so the caller gets what was stored, not the
            // input DTO. These are two separate calls, so if the read fails the group already
            // exists.
            int id = await _repository.CreateTemplateGroup(templateGroupDTO);
            return await _repository.GetTemplateGroupById(id);
        }


        /// <summary>
        /// gets a template group by ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>Template group entity</returns>
        public async Task<TemplateGroupDTO> GetTemplateGroupById(int id)
        {
            return await _repository.GetTemplateGroupById(id); 
        }

        /// <summary>
        /// gets all template groups.
        /// </summary>
        /// <returns>Enumerable of template groups</returns>
        public async Task<IEnumerable<TemplateGroupDTO>> GetAllTemplateGroups()
        {
            return await _repository.GetAllTemplateGroups();
        }
        /// <summary>
        /// gets template groups for template specified.
        /// </summary>
        /// <param name="templateId"></param>
        /// <returns>Enumerable of template groups</returns>
        public async Task<IEnumerable<TemplateGroupDTO>> GetTemplateGroupsByTemplateId(int templateId)
        {
            return await _repository.GetTemplateGroupsByTemplateId(templateId);
        }
        /// <summary>
        /// delete template groups for a given template ID.
        /// </summary>
        /// <param name="templateId"></param>
        /// <returns>True for success, false for failure</returns>
        public async Task<bool> DeleteTemplateGroupsByTemplateId(int templateId)
        {
            // Takes a template ID, not a group ID. Both are int, so mixing this up with
            // DeleteTemplateGroupById still compiles.
            return await _repository.DeleteTemplateGroupsByTemplateId(templateId);
        }
        /// <summary>
        /// delete a template group for a given template group ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>True for success, false for failure</returns>
        public async Task<bool> DeleteTemplateGroupById(int id)
        {
            return await _repository.DeleteTemplateGroupById(id);
        }
    }
}
