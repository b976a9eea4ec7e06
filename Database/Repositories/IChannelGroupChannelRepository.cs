/*
 * Contract giving each channel's group in a dictionary keyed by chid.
 */
namespace Database.Repositories
{
    using Database.DTOs.ChannelGroupDTO;
    public interface IChannelGroupChannelRepository
    {
        Task<Dictionary<int, ChannelGroupDTO>> GetChannelGroupsByChid();
    }
}
