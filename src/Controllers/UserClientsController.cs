using Database.DTOs.UserClients;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    /// <summary>
    /// Memberships of users in clients; usrlevel is the user's access level for that client.
    /// </summary>
    public class UserClientsController
    {
        private readonly IUserClientsRepository _repository;

        public UserClientsController(IUserClientsRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<bool> CreateUserClients(UserClientsDTO userClients)
        {
            return await _repository.CreateUserClients(userClients);
        }

        public async Task<IEnumerable<UserClientsDTO>> GetAllUserClientsByUserId(int usrid)
        {
            return await _repository.GetAllUserClientsByUserId(usrid);
        }

        public async Task<IEnumerable<UserClientsDTO>> GetAllUserClientsByClientId(int cliid)
        {
            return await _repository.GetAllUserClientsByClientId(cliid);
        }

        /// <summary>
        /// Removes every membership row of the user in the client.
        /// </summary>
        public async Task<bool> DeleteUserClients(int cliid, int usrid)
        {
            return await _repository.DeleteUserClients(cliid, usrid);
        }
    }
}
