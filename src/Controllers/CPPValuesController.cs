/*
 * Exposes CPP value and price-list period operations by forwarding each call unchanged to an
 * injected ICPPValuesRepository and awaiting its result. The class holds no state beyond that
 * repository. Results, exceptions and the meaning of each returned boolean therefore all come from
 * the repository.
 */
using Database.DTOs.CPPValuesDTO;
using Database.Repositories;
using Microsoft.AspNetCore.Mvc;

namespace CampaignEditor.Controllers
{
    public class CPPValuesController : ControllerBase
    {
        private readonly ICPPValuesRepository _repository;

        public CPPValuesController(ICPPValuesRepository repository)
        {
            // A null repository is rejected here, so every method below can use _repository
            // without checking it.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<bool> CreateCPPValues(CPPValuesDTO CPPValuesDTO)
        {
            return await _repository.CreateCPPValues(CPPValuesDTO);
        }

        public async Task<CPPValuesDTO> GetCPPValuesById(int id)
        {
            return await _repository.GetCPPValuesById(id);
        }

        public async Task<IEnumerable<CPPValuesDTO>> GetAllCPPValuesByPlId(int id)
        {
            return await _repository.GetAllCPPValuesByPlId(id);
        }

        public async Task<IEnumerable<CPPValuesDTO>> GetAllCPPValues()
        {
            return await _repository.GetAllCPPValues();
        }

        public async Task<bool> UpdateCPPValues(CPPValuesDTO CPPValuesDTO)
        {
            return await _repository.UpdateCPPValues(CPPValuesDTO);
        }

        public async Task<bool> DeleteCPPValuesById(int id)
        {
            return await _repository.DeleteCPPValuesById(id);
        }

        /// <summary>
        /// Takes a plid, not a row id, unlike DeleteCPPValuesById above, which takes the id of a
        /// single entry.
        /// </summary>
        public async Task<bool> DeleteCPPValuesByPlid(int id)
        {
            return await _repository.DeleteCPPValuesByPlid(id);
        }

        /// <summary>
        /// The date ranges of a price list, by plid.
        /// </summary>
        public async Task<IEnumerable<(DateTime fromdate, DateTime todate)>> GetPricelistPeriodsByPlid(int plid)
        {
            return await _repository.GetPricelistPeriodsByPlid(plid);
        }

        /// <summary>
        /// The period bounds are passed on as given, and this layer does not check that fromdate
        /// comes before todate.
        /// </summary>
        public async Task<bool> CreatePricelistPeriod(int plid, DateTime fromdate, DateTime todate)
        {
            return await _repository.CreatePricelistPeriod(plid, fromdate, todate);
        }

        public async Task<bool> DeletePricelistPeriodsByPlid(int plid)
        {
            return await _repository.DeletePricelistPeriodsByPlid(plid);
        }
    }
}
