/*
 * Reads users by id, by user name or all at once, and replaces a user's stored usrpass value. Each
 * call runs on its own connection from the shared data source.
 */
using Dapper;
using Npgsql;

namespace CampaignEditor.Repositories
{
    using CampaignEditor.DTOs.UserDTO;
    public class UserRepository : IUserRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public UserRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<UserDTO>> GetAllUsers()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<UserDTO>("SELECT * FROM users");
        }

        public async Task<UserDTO?> GetUserById(int usrid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QuerySingleOrDefaultAsync<UserDTO>("SELECT * FROM users WHERE usrid = @usrid", new { usrid });
        }

        public async Task<UserDTO?> GetUserByUsername(string usrname)
        {
            await using var connection = _dataSource.CreateConnection();
            // QuerySingleOrDefault returns null for an unknown name and throws if two rows share
            // the name.
            return await connection.QuerySingleOrDefaultAsync<UserDTO>("SELECT * FROM users WHERE usrname = @usrname", new { usrname });
        }

        public async Task<bool> UpdateUserPassword(int usrid, string usrpass)
        {
            await using var connection = _dataSource.CreateConnection();
            // The value is written exactly as given; false when no user has this usrid.
            return await connection.ExecuteAsync("UPDATE users SET usrpass = @usrpass WHERE usrid = @usrid", new { usrid, usrpass }) > 0;
        }
    }
}
