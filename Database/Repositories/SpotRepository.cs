/*
 * Reads the spots of one campaign id, sorted by spot code, on a connection opened from the shared
 * data source for that call and disposed when it returns.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.SpotDTO;
    public class SpotRepository : ISpotRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public SpotRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<SpotDTO>> GetSpotsByCmpid(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<SpotDTO>("SELECT * FROM spot WHERE cmpid = @cmpid ORDER BY spotcode", new { cmpid });
        }
    }
}
