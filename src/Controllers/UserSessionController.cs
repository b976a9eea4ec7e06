using Database.DTOs.UserSessionDTO;
using Database.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CampaignEditor.Controllers
{
    public class UserSessionController : ControllerBase
    {
        private readonly IUserSessionRepository _repository;

        public UserSessionController(IUserSessionRepository repository)
        {
            // Fails at construction rather than on the first call; no method checks the repository
            // again.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Creats a session for user and campaign
        /// </summary>
        /// <param name="userSessionDTO"></param>
        /// <returns>True if successful</returns>
        public async Task<bool> CreateUserSession(UserSessionDTO userSessionDTO)
        {
            return await _repository.CreateUserSession(userSessionDTO);
        }


        /// <summary>
        /// Gets users in session for a given campaign.
        /// </summary>
        /// <param name="cmpid"></param>
        /// <returns>User ID enumerable collection</returns>
        public async Task<IEnumerable<string>> GetUsersInSessionForCampaign(int cmpid)
        {
            // User IDs come back as strings here, while DeleteUserSessions takes the user ID as an
            // int.
            return await _repository.GetUsersInSessionForCampaign(cmpid);
        }

        /// <summary>
        /// Deletes a usr session. 
        /// </summary>
        /// <param name="userSessionDTO"></param>
        /// <returns>True if successful</returns>
        public async Task<bool> DeleteUserSession(UserSessionDTO userSessionDTO)
        {
            return await _repository.DeleteUserSession(userSessionDTO);
        }

        /// <summary>
        /// Deletes a users sessions. 
        /// </summary>
        /// <param name="usrid"></param>
        /// <returns>True if successful</returns>
        public async Task<bool> DeleteUserSessions(int usrid)
        {
            // Takes only a user ID, so no campaign narrows the deletion, unlike DeleteUserSession,
            // which is given the whole DTO.
            return await _repository.DeleteUserSessions(usrid);
        }

    }
}
