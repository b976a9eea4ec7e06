/*
 * Grants, checks, lists and revokes per-campaign permissions, held in usr_cmp_permissions as user
 * and campaign id pairs. The listing queries share one joined SELECT that adds the user name and
 * campaign name to each pair, and any filter is appended to it. Each call opens its own connection
 * from the shared data source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.UsrCmpPermissionsDTO;
    using Database.Entities;
    public class UsrCmpPermissionsRepository : IUsrCmpPermissionsRepository
    {
        /// <summary>
        /// These are inner joins, so a permission whose user or campaign row is missing never
        /// appears in the lists. The text ends without a WHERE clause so that callers can append
        /// one.
        /// </summary>
        private const string WithNames =
            "SELECT p.usrid, p.cmpid, u.usrname, c.cmpname FROM usr_cmp_permissions p " +
            "JOIN users u ON u.usrid = p.usrid JOIN campaign c ON c.cmpid = p.cmpid";
        private readonly NpgsqlDataSource _dataSource;
        public UsrCmpPermissionsRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<bool> CreateUsrCmpPermission(UsrCmpPermissionsDTO permission)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("INSERT INTO usr_cmp_permissions (usrid, cmpid) VALUES (@usrid, @cmpid)", permission) > 0;
        }

        public async Task<bool> HasUsrCmpPermission(int usrid, int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // EXISTS always yields exactly one boolean row, so the result is false rather than
            // null when no permission matches.
            return await connection.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM usr_cmp_permissions WHERE usrid = @usrid AND cmpid = @cmpid)", new { usrid, cmpid });
        }

        public async Task<IEnumerable<UsrCmpPermissions>> GetAllUsrCmpPermissions()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<UsrCmpPermissions>(WithNames);
        }

        public async Task<IEnumerable<UsrCmpPermissions>> GetUsrCmpPermissionsForUser(int usrid)
        {
            await using var connection = _dataSource.CreateConnection();
            // The leading space keeps the appended WHERE clause apart from the join text.
            return await connection.QueryAsync<UsrCmpPermissions>(WithNames + " WHERE p.usrid = @usrid", new { usrid });
        }

        public async Task<IEnumerable<int>> GetCampaignIdsWithUsrCmpPermissions()
        {
            await using var connection = _dataSource.CreateConnection();
            // DISTINCT returns each campaign once, however many users hold a permission on it.
            return await connection.QueryAsync<int>("SELECT DISTINCT cmpid FROM usr_cmp_permissions");
        }

        public async Task<bool> DeleteUsrCmpPermission(int usrid, int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // False when the user had no permission on that campaign.
            return await connection.ExecuteAsync("DELETE FROM usr_cmp_permissions WHERE usrid = @usrid AND cmpid = @cmpid", new { usrid, cmpid }) > 0;
        }
    }
}
