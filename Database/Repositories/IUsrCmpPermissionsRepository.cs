/*
 * Contract for per-user campaign permissions: grant and revoke by user and campaign, check one
 * pair, list all or one user's, and list the campaign ids that have permission rows. Writes take a
 * DTO while reads return entities.
 */
namespace Database.Repositories
{
    using Database.DTOs.UsrCmpPermissionsDTO;
    using Database.Entities;
    public interface IUsrCmpPermissionsRepository
    {
        Task<bool> CreateUsrCmpPermission(UsrCmpPermissionsDTO permission);
        Task<bool> HasUsrCmpPermission(int usrid, int cmpid);
        Task<IEnumerable<UsrCmpPermissions>> GetAllUsrCmpPermissions();
        Task<IEnumerable<UsrCmpPermissions>> GetUsrCmpPermissionsForUser(int usrid);
        Task<IEnumerable<int>> GetCampaignIdsWithUsrCmpPermissions();
        Task<bool> DeleteUsrCmpPermission(int usrid, int cmpid);
    }
}
