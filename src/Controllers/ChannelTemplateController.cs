/*
 * Forwards channel template operations to an injected IChannelTemplateRepository, mostly as single
 * awaited pass-through calls. Creation is the exception. It inserts through the repository and
 * then reads the stored template back by the id that the insert returned. The caller therefore
 * gets a full ChannelTemplateDTO instead of just an id.
 */
using Database.DTOs.ChannelTemplateDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    public class ChannelTemplateController
    {
        private readonly IChannelTemplateRepository _repository;

        public ChannelTemplateController(IChannelTemplateRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<ChannelTemplateDTO> CreateChannelTemplate(
            CreateChannelTemplateDTO channelTemplateDTO)
        {
            // The returned int is treated as the new template's id for the read-back below. These
            // are two separate repository calls, and nothing here wraps them together.
            int id = await _repository.CreateChannelTemplate(channelTemplateDTO);
            return await _repository.GetChannelTemplateById(id);
        }

        public async Task<ChannelTemplateDTO> GetChannelTemplateById(int id)
        {
            return await _repository.GetChannelTemplateById(id);
        }

        public async
            Task<IEnumerable<ChannelTemplateDTO>> GetAllChannelTemplates()
        {
            return await _repository.GetAllChannelTemplates();
        }

        public async
            Task<IEnumerable<ChannelTemplateDTO>> GetChannelTemplatesByName(
            string name)
        {
            return await _repository.GetChannelTemplatesByName(name);
        }

        /// <summary>
        /// Choosing the best match for targetDate and templatetype is done entirely in the
        /// repository, and this method adds no filtering of its own.
        /// </summary>
        public async Task<ChannelTemplateDTO> GetBestChannelTemplateByName(
            string name, DateOnly targetDate, string templatetype)
        {
            return
                await _repository.GetBestChannelTemplateByName(name, targetDate,
                    templatetype);
        }
        
        /// <summary>
        /// Does the same lookup as the method above, but by channel id chid instead of by name.
        /// </summary>
        public async Task<ChannelTemplateDTO> GetBestChannelTemplateByChannel(
            int chid, DateOnly targetDate, string templatetype)
        {
            return
                await _repository.GetBestChannelTemplateByChannel(chid,
                    targetDate,
                    templatetype);
        }

        public async Task<bool> UpdateChannelTemplate(
            UpdateChannelTemplateDTO channelTemplateDTO)
        {
            return await _repository.UpdateChannelTemplate(channelTemplateDTO);
        }

        public async Task<bool> DeleteChannelTemplate(int id)
        {
            return await _repository.DeleteChannelTemplate(id);
        }
    }
}
