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
            return await connection.QueryAsync<ClientDTO>("SELECT * FROM client WHERE clid = ANY(@clids)", new { clids = clids.ToArray() });
        }
    }
}
