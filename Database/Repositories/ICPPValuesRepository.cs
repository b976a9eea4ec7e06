/*
 * Contract for CPP values, each tied to a price list by plid, and for that price list's validity
 * periods held as from and to date pairs. Values can be removed one at a time or per price list,
 * and periods are created one by one but removed per price list.
 */
namespace Database.Repositories
{
    using Database.DTOs.CPPValuesDTO;
    public interface ICPPValuesRepository
    {
        Task<bool> CreateCPPValues(CPPValuesDTO cppValuesDTO);
        Task<CPPValuesDTO?> GetCPPValuesById(int id);
        Task<IEnumerable<CPPValuesDTO>> GetAllCPPValuesByPlId(int plid);
        Task<IEnumerable<CPPValuesDTO>> GetAllCPPValues();
        Task<bool> UpdateCPPValues(CPPValuesDTO cppValuesDTO);
        Task<bool> DeleteCPPValuesById(int id);
        Task<bool> DeleteCPPValuesByPlid(int plid);
        Task<IEnumerable<(DateTime fromdate, DateTime todate)>> GetPricelistPeriodsByPlid(int plid);
        Task<bool> CreatePricelistPeriod(int plid, DateTime fromdate, DateTime todate);
        Task<bool> DeletePricelistPeriodsByPlid(int plid);
    }
}
