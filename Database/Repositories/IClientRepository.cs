/*
 * Contract for clients: list all or those in a given id list, create from a name alone with an int
 * result, update and delete by id.
 */
namespace Database.Repositories
{
    using Database.DTOs.ClientDTO;
    public interface IClientRepository
    {
        Task<IEnumerable<ClientDTO>> GetAllClients();
        Task<IEnumerable<ClientDTO>> GetAllClientsFromList(IEnumerable<int> clids);
        Task<int> CreateClient(string clname);
        Task<bool> UpdateClient(ClientDTO client);
        Task<bool> DeleteClientById(int clid);
    }
}
