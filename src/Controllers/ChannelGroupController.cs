/*
 * Forwards channel group reads and updates to the repository, which must not be null.
 */
using Database.DTOs.ChannelGroupDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers;
public class ChannelGroupController
{
    private readonly IChannelGroupRepository _repository;
    public ChannelGroupController(IChannelGroupRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<IEnumerable<ChannelGroupDTO>> GetAllChannelGroups()
    {
        return await _repository.GetAllChannelGroups();
    }

    /// <summary>
    /// The bool is the repository's result, passed on unchanged.
    /// </summary>
    public async Task<bool> UpdateChannelGroup(UpdateChannelGroupDTO channelGroupDTO)
    {
        return await _repository.UpdateChannelGroup(channelGroupDTO);
    }
}
