using Database.DTOs.UsrCmpPermissionsDTO;
using Database.Entities;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    public class UsrCmpPermissionsController
    {
        private readonly IUsrCmpPermissionsRepository _repository;

        public UsrCmpPermissionsController(IUsrCmpPermissionsRepository repository)
        {
            // Fails at construction rather than on the first call; no method checks the repository
            // again.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Creats a USR_CMP_PERMISSIONS
        /// </summary>
        /// <param name="permission"></param>
        /// <returns>True if successful</returns>
        public async Task<bool> CreateUsrCmpPermission(UsrCmpPermissionsDTO permission)
        {
            return await _repository.CreateUsrCmpPermission(permission);
        }

        /// <summary>
        /// Checks if a users has permission on a campaign.
        /// </summary>
        /// <param name="usrid"></param>
        /// <param name="cmpid"></param>
        /// <returns>True/False</returns>
        public async Task<bool> HasUsrCmpPermission(int usrid, int cmpid)
        {
            // Argument order is user, then campaign. Both are int, so swapped arguments compile
            // and check the wrong pair. DeleteUsrCmpPermission uses the same order.
            return await _repository.HasUsrCmpPermission(usrid, cmpid);
        }
        /// <summary>
        /// Gets all USRCMPPERMISSIONS entries.
        /// </summary>
        /// <returns>Returns all entries in usr_cmp_permissions</returns>
        public async Task<IEnumerable<UsrCmpPermissions>> GetAllUsrCmpPermissions()
        {
            // Reads return the UsrCmpPermissions entity rather than a DTO, while
            // CreateUsrCmpPermission takes UsrCmpPermissionsDTO.
            return await _repository.GetAllUsrCmpPermissions();
        }

        /// <summary>
        /// Gets USRCMPPERMISSIONS for user.
        /// </summary>
        /// <param name="usrid"></param>
        /// <returns>Returns all permissions for user</returns>
        public async Task<IEnumerable<UsrCmpPermissions>> GetUsrCmpPermissionsForUser(int usrid)
        {
            return await _repository.GetUsrCmpPermissionsForUser(usrid);
        }

        /// <summary>
        /// Gets USRCMPPERMISSIONS.
        /// </summary>
        /// <returns>Returns all campaigns for which a USRCMPPERMISSIONS entry exists</returns>
        public async Task<IEnumerable<int>> GetCampaignIdsWithUsrCmpPermissions()
        {
            // Yields campaign IDs only, without the users holding the permissions;
            // GetAllUsrCmpPermissions gives both.
            return await _repository.GetCampaignIdsWithUsrCmpPermissions();
        }


        /// <summary>
        /// Deletes USRCMPPERMISSIONS
        /// </summary>
        /// <param name="usrid"></param>
        /// <param name="cmpid"></param>
        /// <returns>True if object was deleted, false if not</returns>
        public async Task<bool> DeleteUsrCmpPermission(int usrid, int cmpid)
        {
            return await _repository.DeleteUsrCmpPermission(usrid, cmpid);
        }
    }
}
