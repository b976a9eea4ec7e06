/*
 * Contract for user sessions: add or remove one, remove all sessions of a user, and list as
 * strings the users in session on a campaign.
 */
namespace Database.Repositories
{
    using Database.DTOs.UserSessionDTO;
    public interface IUserSessionRepository
    {
        Task<bool> CreateUserSession(UserSessionDTO userSessionDTO);
        Task<IEnumerable<string>> GetUsersInSessionForCampaign(int cmpid);
        Task<bool> DeleteUserSession(UserSessionDTO userSessionDTO);
        Task<bool> DeleteUserSessions(int usrid);
    }
}
