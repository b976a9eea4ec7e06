/*
 * Forwards user reads and the password update to the user repository, which comes from the
 * CampaignEditor namespaces rather than the Database ones.
 */
using CampaignEditor.DTOs.UserDTO;
using CampaignEditor.Repositories;

namespace CampaignEditor.Controllers
{
    public class UserController
    {
        private readonly IUserRepository _repository;

        public UserController(IUserRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public async Task<IEnumerable<UserDTO>> GetAllUsers()
        {
            return await _repository.GetAllUsers();
        }

        public async Task<UserDTO?> GetUserById(int usrid)
        {
            return await _repository.GetUserById(usrid);
        }

        /// <summary>
        /// Writes the password that sign-in checks.
        /// </summary>
        public async Task<bool> UpdateUserPassword(int usrid, string usrpass)
        {
            // usrpass reaches the repository exactly as received.
            return await _repository.UpdateUserPassword(usrid, usrpass);
        }
    }
}
