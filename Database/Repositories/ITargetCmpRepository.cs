/*
 * Contract listing the targets attached to a campaign.
 */
namespace Database.Repositories
{
    using Database.DTOs.TargetDTO;
    public interface ITargetCmpRepository
    {
        Task<IEnumerable<TargetDTO>> GetTargetsOfCampaign(int cmpid);
    }
}
