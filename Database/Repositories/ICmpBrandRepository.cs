/*
 * Contract listing the brands attached to a campaign.
 */
namespace Database.Repositories
{
    using Database.DTOs.BrandDTO;
    public interface ICmpBrandRepository
    {
        Task<IEnumerable<BrandDTO>> GetBrandsOfCampaign(int cmpid);
    }
}
