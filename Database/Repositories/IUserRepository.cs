/*
 * Contract in the CampaignEditor namespace for reading users by id, by user name or all, and for
 * changing the password stored for a user.
 */
namespace CampaignEditor.Repositories
{
    using CampaignEditor.DTOs.UserDTO;
    public interface IUserRepository
    {
        Task<IEnumerable<UserDTO>> GetAllUsers();
        Task<UserDTO?> GetUserById(int usrid);
        Task<UserDTO?> GetUserByUsername(string usrname);
        Task<bool> UpdateUserPassword(int usrid, string usrpass);
    }
}
