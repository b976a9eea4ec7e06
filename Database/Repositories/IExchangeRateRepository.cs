namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO; using Database.DTOs.ChannelDTO; using Database.DTOs.ChannelGroupDTO; using Database.DTOs.ChannelTemplateDTO;
    using Database.DTOs.ClientDTO; using Database.DTOs.CmpVersionsDTO; using Database.DTOs.CPPValuesDTO; using Database.DTOs.ExchangeRateDTO;
    using Database.DTOs.TargetDTO; using Database.DTOs.TemplateGroupDTO; using Database.DTOs.UserClients; using Database.DTOs.UserSessionDTO;
    using Database.DTOs.UsrCmpPermissionsDTO; using Database.Entities;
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
