/*
 * Contract listing the spots of a campaign.
 */
namespace Database.Repositories
{
    using Database.DTOs.SpotDTO;
    public interface ISpotRepository
    {
        Task<IEnumerable<SpotDTO>> GetSpotsByCmpid(int cmpid);
    }
}
