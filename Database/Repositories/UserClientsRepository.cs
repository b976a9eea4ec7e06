/*
 * Manages the userclients link table, which pairs users with clients at a usrlevel and can be read
 * from either side, by user id or by client id. Each call opens its own connection from the shared
 * data source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.UserClients;
    public class UserClientsRepository : IUserClientsRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public UserClientsRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<UserClientsDTO>> GetAllUserClientsByUserId(int usrid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<UserClientsDTO>("SELECT * FROM userclients WHERE usrid = @usrid", new { usrid });
        }

        public async Task<IEnumerable<UserClientsDTO>> GetAllUserClientsByClientId(int cliid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<UserClientsDTO>("SELECT * FROM userclients WHERE cliid = @cliid", new { cliid });
        }

        public async Task<bool> CreateUserClients(UserClientsDTO userClients)
        {
            await using var connection = _dataSource.CreateConnection();
            // The whole DTO is the parameter object, so its usrid, cliid and usrlevel properties
            // fill the placeholders of the same names; true when the row was inserted.
            return await connection.ExecuteAsync(
                "INSERT INTO userclients (usrid, cliid, usrlevel) VALUES (@usrid, @cliid, @usrlevel)", userClients) > 0;
        }

        public async Task<bool> DeleteUserClients(int cliid, int usrid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Both ids are required, so only that one pairing is removed; false when no such pair
            // exists.
            return await connection.ExecuteAsync("DELETE FROM userclients WHERE cliid = @cliid AND usrid = @usrid", new { cliid, usrid }) > 0;
        }
    }
}
