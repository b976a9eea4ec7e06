/*
 * Forwards exchange-rate create, read, update and delete calls unchanged to an injected
 * repository, awaiting and returning each result. The repository reference is the only state.
 * Nothing here validates dates or currency codes or caches results, so those checks rest with the
 * repository.
 */
using Database.DTOs.ExchangeRateDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers;
public class ExchangeRateController
{
    private readonly IExchangeRateRepository _repository;
    public ExchangeRateController(IExchangeRateRepository repository)
    {
        // A null repository fails at construction instead of at the first call.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<bool> CreateExchangeRate(ExchangeRateDTO exchangeRateDTO)
    {
        return await _repository.CreateExchangeRate(exchangeRateDTO);
    }

    public async Task<ExchangeRateDTO> GetExchangeRate(DateOnly date, string currencyCode)
    {
        return await _repository.GetExchangeRate(date, currencyCode);
    }

    public async Task<IEnumerable<ExchangeRateDTO>> GetAllExchangeRates()
    {
        return await _repository.GetAllExchangeRates();
    }

    /// <summary>
    /// Dates and code pass through as given, and no check is made here that startDate precedes
    /// endDate.
    /// </summary>
    public async Task<IEnumerable<ExchangeRateDTO>> GetExchangeRatesForCampaignDuration(DateOnly startDate, DateOnly endDate, string currencyCode)
    {
        return await _repository.GetExchangeRatesForCampaignDuration(startDate, endDate, currencyCode);
    }

    public async Task<bool> UpdateExchangeRate(ExchangeRateDTO exchangeRateDTO)
    {
        return await _repository.UpdateExchangeRate(exchangeRateDTO);
    }

    /// <summary>
    /// Deletion picks a rate by its from-date and currency code instead of taking a whole DTO.
    /// </summary>
    public async Task<bool> DeleteExchangeRate(DateOnly fromDate, string currencyCode)
    {
        return await _repository.DeleteExchangeRate(fromDate, currencyCode);
    }
}
