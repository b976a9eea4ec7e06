namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO; using Database.DTOs.ChannelDTO; using Database.DTOs.ChannelGroupDTO; using Database.DTOs.ChannelTemplateDTO;
    using Database.DTOs.ClientDTO; using Database.DTOs.CmpVersionsDTO; using Database.DTOs.CPPValuesDTO; using Database.DTOs.ExchangeRateDTO;
    using Database.DTOs.TargetDTO; using Database.DTOs.TemplateGroupDTO; using Database.DTOs.UserClients; using Database.DTOs.UserSessionDTO;
    using Database.DTOs.UsrCmpPermissionsDTO; using Database.Entities;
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
