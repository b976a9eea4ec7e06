/*
 * Records which users have a campaign open, as one usersession row per user and campaign id. Rows
 * can be added and removed, and the users of one campaign can be listed. Each method opens its own
 * connection from the shared data source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.UserSessionDTO;
    public class UserSessionRepository : IUserSessionRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public UserSessionRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<bool> CreateUserSession(UserSessionDTO userSessionDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("INSERT INTO usersession (usrid, cmpid) VALUES (@usrid, @cmpid)", userSessionDTO) > 0;
        }

        public async Task<IEnumerable<string>> GetUsersInSessionForCampaign(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // usrid is cast to text in SQL, so the ids come back as strings.
            return await connection.QueryAsync<string>("SELECT usrid::text FROM usersession WHERE cmpid = @cmpid", new { cmpid });
        }

        public async Task<bool> DeleteUserSession(UserSessionDTO userSessionDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("DELETE FROM usersession WHERE usrid = @usrid AND cmpid = @cmpid", userSessionDTO) > 0;
        }

        public async Task<bool> DeleteUserSessions(int usrid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Removes every session of the user across all campaigns, unlike DeleteUserSession,
            // which removes one pairing.
            return await connection.ExecuteAsync("DELETE FROM usersession WHERE usrid = @usrid", new { usrid }) > 0;
        }
    }
}
