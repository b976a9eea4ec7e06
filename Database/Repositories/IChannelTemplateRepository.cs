/*
 * Contract for channel templates: create with an int result, read by id, by name or all, update
 * and delete by id, using separate create and update DTOs.
 */
namespace Database.Repositories
{
    using Database.DTOs.ChannelTemplateDTO;
    public interface IChannelTemplateRepository
    {
        Task<int> CreateChannelTemplate(CreateChannelTemplateDTO channelTemplateDTO);
        Task<ChannelTemplateDTO?> GetChannelTemplateById(int id);
        Task<IEnumerable<ChannelTemplateDTO>> GetAllChannelTemplates();
        Task<IEnumerable<ChannelTemplateDTO>> GetChannelTemplatesByName(string name);
        /// <summary>
        /// Each Best lookup picks a single template, by name or by channel, for a target date and
        /// template type; the result is nullable.
        /// </summary>
        Task<ChannelTemplateDTO?> GetBestChannelTemplateByName(string name, DateOnly targetDate, string templatetype);
        Task<ChannelTemplateDTO?> GetBestChannelTemplateByChannel(int chid, DateOnly targetDate, string templatetype);
        Task<bool> UpdateChannelTemplate(UpdateChannelTemplateDTO channelTemplateDTO);
        Task<bool> DeleteChannelTemplate(int id);
    }
}
