/*
 * Contract for dated exchange rates per currency, implemented by ExchangeRateRepository; rows are
 * addressed by start date and currency code, and lookups give the rate in force on one date or
 * across a range.
 */
namespace Database.Repositories
{
    using Database.DTOs.ExchangeRateDTO;
    public interface IExchangeRateRepository
    {
        Task<bool> CreateExchangeRate(ExchangeRateDTO exchangeRateDTO);
        Task<ExchangeRateDTO?> GetExchangeRate(DateOnly date, string currencyCode);
        Task<IEnumerable<ExchangeRateDTO>> GetAllExchangeRates();
        Task<IEnumerable<ExchangeRateDTO>> GetExchangeRatesForCampaignDuration(DateOnly startDate, DateOnly endDate, string currencyCode);
        Task<bool> UpdateExchangeRate(ExchangeRateDTO exchangeRateDTO);
        Task<bool> DeleteExchangeRate(DateOnly fromDate, string currencyCode);
    }
}
