/*
 * Reads the realized media plan rows of one campaign ordered by id, opening a fresh connection
 * from the shared data source per call; a campaign without rows gives an empty sequence.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class MediaPlanRealizedRepository : IMediaPlanRealizedRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public MediaPlanRealizedRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<MediaPlanRealized>> GetAllMediaPlansRealizedByCmpid(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<MediaPlanRealized>("SELECT * FROM mediaplanrealized WHERE cmpid = @cmpid ORDER BY id", new { cmpid });
        }
    }
}
