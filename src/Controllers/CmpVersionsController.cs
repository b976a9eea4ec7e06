/*
 * Gives access to a campaign's versions, each addressed by cmpid plus a version number, by
 * forwarding each call to an injected ICmpVersionsRepository. Apart from that repository it holds
 * no state. Every method returns the repository's awaited result unchanged.
 */
using Database.DTOs.CmpVersionsDTO;
using Database.Repositories;
using System.Collections.Generic; // Needed for IEnumerable<CmpVersionsDTO>

namespace CampaignEditor.Controllers
{
    public class CmpVersionsController
    {
        private readonly ICmpVersionsRepository _repository;

        public CmpVersionsController(ICmpVersionsRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// The optional arguments default to empty notes and recalculateSeasonality set to true. A
        /// version created without them is therefore flagged for seasonality recalculation.
        /// </summary>
        public async Task<bool> CreateCmpVersions(int cmpid, int version, bool isApproved, bool isSent, string notes = "", bool recalculateSeasonality = true)
        {
            return await _repository.CreateCmpVersions(cmpid, version, isApproved, isSent, notes, recalculateSeasonality);
        }

        public async Task<bool> DeleteCmpVersions(int cmpid, int version)
        {
            return await _repository.DeleteCmpVersions(cmpid, version);
        }

        /// <summary>
        /// Unlike DeleteCmpVersions, which needs a version number, this method takes only cmpid.
        /// </summary>
        public async Task<bool> DeleteAllCampaignCmpVersions(int cmpid)
        {
            return await _repository.DeleteAllCampaignCmpVersions(cmpid);
        }

        /// <summary>
        /// The int? result can be null, so callers must handle null before using it as a version
        /// number.
        /// </summary>
        public async Task<int?> GetLatestApprovedVersion(int cmpid)
        {
            return await _repository.GetLatestApprovedVersion(cmpid);
        }

        public async Task<int?> GetLatestSentVersion(int cmpid)
        {
            return await _repository.GetLatestSentVersion(cmpid);
        }

        public async Task<int?> GetLatestVersion(int cmpid)
        {
            return await _repository.GetLatestVersion(cmpid);
        }

        /// <summary>
        /// Reads the per-version flag that CreateCmpVersions sets at creation and that
        /// UpdateRecalculateSeasonality below changes.
        /// </summary>
        public async Task<bool> GetRecalculateSeasonality(int cmpid, int version)
        {
            return await _repository.GetRecalculateSeasonality(cmpid, version);
        }

        public async Task<bool> UpdateRecalculateSeasonality(int cmpid, int version, bool value)
        {
            return await _repository.UpdateRecalculateSeasonality(cmpid, version, value);
        }

        public async Task<bool> UpdateCmpVersions(CmpVersionsDTO cmpVersions)
        {
            return await _repository.UpdateCmpVersions(cmpVersions);
        }

        public async Task<IEnumerable<CmpVersionsDTO>> GetCampaignVersions(int cmpid)
        {
            return await _repository.GetCampaignVersions(cmpid);
        }
    }
}
