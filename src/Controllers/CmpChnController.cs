/*
 * Passes campaign-channel confidence operations through to an injected
 * ICmpChnConfidenceRepository. It works directly on CmpChnConfidence entities instead of DTOs.
 */
using Database.Entities;
using Database.Repositories;
using Microsoft.AspNetCore.Mvc;

namespace CampaignEditor.Controllers
{
    public class CmpChnController : ControllerBase
    {
        private readonly ICmpChnConfidenceRepository _repository;

        public CmpChnController(ICmpChnConfidenceRepository repository)
        {
            // A null repository fails when the controller is constructed, not at the first call.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<bool> CreateCmpChnConfidence(CmpChnConfidence cmpChnConfidence)
        {
            return await _repository.CreateCmpChnConfidence(cmpChnConfidence);
        }

        public async Task<IEnumerable<CmpChnConfidence>> GetAllCmpChnConfidences(int cmpid)
        {
            return await _repository.GetAllCmpChnConfidences(cmpid);
        }

        public async Task<bool> UpdateCmpChnConfidence(CmpChnConfidence cmpChnConfidence)
        {
            return await _repository.UpdateCmpChnConfidence(cmpChnConfidence);
        }

        /// <summary>
        /// A single confidence entry is addressed here by the campaign id and the channel id
        /// together, so both are needed to delete it.
        /// </summary>
        public async Task<bool> DeleteCmpChnConfidence(int cmpid,
             int chid)
        {
            return await _repository.DeleteCmpChnConfidence(
                cmpid, chid);
        }

        /// <summary>
        /// Removes every confidence entry for the campaign, whatever the channel.
        /// </summary>
        public async Task<bool> DeleteCmpChnConfidenceByCmpid(int cmpid)
        {
            return await _repository.DeleteCmpChnConfidenceByCmpid(cmpid);
        }
    }

}
