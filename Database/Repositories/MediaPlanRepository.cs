/*
 * Reads and updates media plan rows, each belonging to a campaign and forecast version and
 * identified by xmpid. Each call opens its own connection from the shared data source and runs one
 * Dapper statement.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class MediaPlanRepository : IMediaPlanRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public MediaPlanRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// The programs of one forecast version of a campaign; DayPart is left for the caller to
        /// resolve from the block time.
        /// </summary>
        public async Task<IEnumerable<MediaPlan>> GetAllMediaPlansByCmpid(int cmpid, int version)
        {
            await using var connection = _dataSource.CreateConnection();
            // Sorted by channel, then block time, with xmpid breaking ties so rows come back in
            // the same order on every call.
            return await connection.QueryAsync<MediaPlan>(
                "SELECT * FROM mediaplan WHERE cmpid = @cmpid AND version = @version ORDER BY chid, blocktime, xmpid", new { cmpid, version });
        }

        public async Task<bool> UpdateMediaPlan(MediaPlan mediaPlan)
        {
            await using var connection = _dataSource.CreateConnection();
            // Only the columns in the SET list are written, so cmpid and version of a plan never
            // change here; false when no row has this xmpid.
            return await connection.ExecuteAsync(
                "UPDATE mediaplan SET chid = @chid, name = @Name, position = @Position, blocktime = @Blocktime, amrp1 = @Amrp1, " +
                "amrp2 = @Amrp2, amrp3 = @Amrp3, amrpsale = @Amrpsale, affinity = @Affinity, price = @Price, " +
                "pricepersecond = @PricePerSecond, insertations = @Insertations, amrconfidence = @AmrConfidence, coefa = @CoefA, coefb = @CoefB " +
                "WHERE xmpid = @xmpid",
                new
                {
                    mediaPlan.xmpid, mediaPlan.chid, mediaPlan.Name, mediaPlan.Position, mediaPlan.Blocktime, mediaPlan.Amrp1, mediaPlan.Amrp2,
                    mediaPlan.Amrp3, mediaPlan.Amrpsale, mediaPlan.Affinity, mediaPlan.Price, mediaPlan.PricePerSecond,
                    mediaPlan.Insertations, mediaPlan.AmrConfidence, mediaPlan.CoefA, mediaPlan.CoefB
                }) > 0;
        }
    }
}
