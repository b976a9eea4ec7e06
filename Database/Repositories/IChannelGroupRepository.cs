/*
 * Contract for listing every channel group and updating one from a dedicated update DTO.
 */
namespace Database.Repositories
{
    using Database.DTOs.ChannelGroupDTO;
    public interface IChannelGroupRepository
    {
        Task<IEnumerable<ChannelGroupDTO>> GetAllChannelGroups();
        Task<bool> UpdateChannelGroup(UpdateChannelGroupDTO channelGroupDTO);
    }
}
