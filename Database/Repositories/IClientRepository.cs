namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO; using Database.DTOs.ChannelDTO; using Database.DTOs.ChannelGroupDTO; using Database.DTOs.ChannelTemplateDTO;
    using Database.DTOs.ClientDTO; using Database.DTOs.CmpVersionsDTO; using Database.DTOs.CPPValuesDTO; using Database.DTOs.ExchangeRateDTO;
    using Database.DTOs.TargetDTO; using Database.DTOs.TemplateGroupDTO; using Database.DTOs.UserClients; using Database.DTOs.UserSessionDTO;
    using Database.DTOs.UsrCmpPermissionsDTO; using Database.Entities;
    public interface IClientRepository
    {
        Task<IEnumerable<ClientDTO>> GetAllClients();
        Task<IEnumerable<ClientDTO>> GetAllClientsFromList(IEnumerable<int> clids);
        Task<int> CreateClient(string clname);
        Task<bool> UpdateClient(ClientDTO client);
        Task<bool> DeleteClientById(int clid);
    }
}
