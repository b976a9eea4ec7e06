/*
 * Contract for reading channels: all, only the active ones, or one by chrdsid with a nullable
 * result.
 */
namespace Database.Repositories
{
    using Database.DTOs.ChannelDTO;
    public interface IChannelRepository
    {
        Task<IEnumerable<ChannelDTO>> GetAllChannels();
        Task<IEnumerable<ChannelDTO>> GetAllActiveChannels();
        Task<ChannelDTO?> GetChannelByChrdsid(int chrdsid);
    }
}
