/*
 * Reads the time rows of one day part ordered by stime, opening a fresh connection from the shared
 * data source per call; a day part without rows gives an empty sequence.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.DPTimeDTO;
    public class DPTimeRepository : IDPTimeRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public DPTimeRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<DPTimeDTO>> GetAllDPTimesByDPId(int dpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<DPTimeDTO>("SELECT * FROM dptime WHERE dpid = @dpid ORDER BY stime", new { dpid });
        }
    }
}
