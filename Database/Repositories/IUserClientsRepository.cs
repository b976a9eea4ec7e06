/*
 * Contract for links between users and clients, read from either side and added or removed one
 * user and client pair at a time.
 */
namespace Database.Repositories
{
    using Database.DTOs.UserClients;
    public interface IUserClientsRepository
    {
        Task<IEnumerable<UserClientsDTO>> GetAllUserClientsByUserId(int usrid);
        Task<IEnumerable<UserClientsDTO>> GetAllUserClientsByClientId(int cliid);
        Task<bool> CreateUserClients(UserClientsDTO userClients);
        Task<bool> DeleteUserClients(int cliid, int usrid);
    }
}
