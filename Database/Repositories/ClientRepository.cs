/*
 * Reads, creates, renames and deletes client rows with Dapper, each call on its own connection
 * from the data source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.ClientDTO;
    public class ClientRepository : IClientRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public ClientRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<ClientDTO>> GetAllClients()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<ClientDTO>("SELECT * FROM client");
        }

        public async Task<IEnumerable<ClientDTO>> GetAllClientsFromList(IEnumerable<int> clids)
        {
            await using var connection = _dataSource.CreateConnection();
            // The ids are turned into an array so Npgsql can send them as one PostgreSQL array
            // parameter for ANY. An empty list returns no clients, and unknown ids are simply
            // absent from the result.
            return await connection.QueryAsync<ClientDTO>("SELECT * FROM client WHERE clid = ANY(@clids)", new { clids = clids.ToArray() });
        }

        public async Task<int> CreateClient(string clname)
        {
            await using var connection = _dataSource.CreateConnection();
            // Returns the clid the database assigned to the new row.
            return await connection.ExecuteScalarAsync<int>("INSERT INTO client (clname) VALUES (@clname) RETURNING clid", new { clname });
        }

        public async Task<bool> UpdateClient(ClientDTO client)
        {
            await using var connection = _dataSource.CreateConnection();
            // Only the name changes; returns false when no client has that clid.
            return await connection.ExecuteAsync("UPDATE client SET clname = @clname WHERE clid = @clid", client) > 0;
        }

        /// <summary>
        /// The client's memberships go with it (ON DELETE CASCADE); a client with campaigns is refused.
        /// </summary>
        public async Task<bool> DeleteClientById(int clid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Returns false for a missing client. Any constraint error raised by the database
            // reaches the caller as an exception rather than as false.
            return await connection.ExecuteAsync("DELETE FROM client WHERE clid = @clid", new { clid }) > 0;
        }
    }
}
