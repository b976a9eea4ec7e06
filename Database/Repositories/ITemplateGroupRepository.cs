/*
 * Contract for template groups, each belonging to a template: create with an int result, read by
 * id, by template or all, and delete one or every group of a template.
 */
namespace Database.Repositories
{
    using Database.DTOs.TemplateGroupDTO;
    public interface ITemplateGroupRepository
    {
        Task<int> CreateTemplateGroup(CreateTemplateGroupDTO templateGroupDTO);
        Task<TemplateGroupDTO?> GetTemplateGroupById(int id);
        Task<IEnumerable<TemplateGroupDTO>> GetAllTemplateGroups();
        Task<IEnumerable<TemplateGroupDTO>> GetTemplateGroupsByTemplateId(int templateId);
        Task<bool> DeleteTemplateGroupsByTemplateId(int templateId);
        Task<bool> DeleteTemplateGroupById(int id);
    }
}
