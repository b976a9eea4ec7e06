/*
 * Passes channel queries straight to the repository; the constructor throws on a null repository.
 */
using Database.DTOs.ChannelDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers;
public class ChannelController
{
    private readonly IChannelRepository _repository;
    public ChannelController(IChannelRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<IEnumerable<ChannelDTO>> GetAllChannels()
    {
        return await _repository.GetAllChannels();
    }

    public async Task<IEnumerable<ChannelDTO>> GetAllActiveChannels()
    {
        return await _repository.GetAllActiveChannels();
    }

    /// <summary>
    /// Looks a channel up by chrdsid, the id that realized airings are matched on, rather than by
    /// chid.
    /// </summary>
    public async Task<ChannelDTO?> GetChannelByChrdsid(int chrdsid)
    {
        return await _repository.GetChannelByChrdsid(chrdsid);
    }
}
