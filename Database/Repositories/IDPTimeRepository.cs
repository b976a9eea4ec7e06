/*
 * Contract listing the time rows of one day part by its id.
 */
namespace Database.Repositories
{
    using Database.DTOs.DPTimeDTO;
    public interface IDPTimeRepository
    {
        Task<IEnumerable<DPTimeDTO>> GetAllDPTimesByDPId(int dpid);
    }
}
