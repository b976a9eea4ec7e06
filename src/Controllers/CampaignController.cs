using Database.DTOs.CampaignDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    public class CampaignController
    {
        private readonly ICampaignRepository _repository;

        public CampaignController(ICampaignRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Create returns only the new id; the campaign is read back so the caller gets it as the
        /// store holds it.
        /// </summary>
        public async Task<CampaignDTO?> CreateCampaign(CampaignDTO campaign)
        {
            int cmpid = await _repository.CreateCampaign(campaign);
            return await _repository.GetCampaignById(cmpid);
        }

        public async Task<CampaignDTO?> GetCampaignById(int cmpid)
        {
            return await _repository.GetCampaignById(cmpid);
        }

        public async Task<IEnumerable<CampaignDTO>> GetCampaignsByClientId(int clid)
        {
            return await _repository.GetCampaignsByClientId(clid);
        }

        public async Task<bool> UpdateCampaign(UpdateCampaignDTO campaign)
        {
            return await _repository.UpdateCampaign(campaign);
        }
    }
}
