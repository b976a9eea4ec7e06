using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class MediaPlanRepository : IMediaPlanRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public MediaPlanRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        /// <summary>
        /// The programs of one forecast version of a campaign; DayPart is left for the caller to
        /// resolve from the block time.
        /// </summary>
        public async Task<IEnumerable<MediaPlan>> GetAllMediaPlansByCmpid(int cmpid, int version)
        {
            await using var command = _dataSource.CreateCommand(
                "SELECT xmpid, cmpid, version, chid, name, position, blocktime, amrp1, amrp2, amrp3, amrpsale, " +
                "affinity, price, pricepersecond, insertations, amrconfidence, coefa, coefb " +
                "FROM mediaplan WHERE cmpid = @cmpid AND version = @version ORDER BY chid, blocktime, xmpid");
            command.Parameters.AddWithValue("cmpid", cmpid);
            command.Parameters.AddWithValue("version", version);

            var mediaPlans = new List<MediaPlan>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                mediaPlans.Add(new MediaPlan
                {
                    xmpid = reader.GetInt32(0),
                    cmpid = reader.GetInt32(1),
                    version = reader.GetInt32(2),
                    chid = reader.GetInt32(3),
                    Name = reader.GetString(4),
                    Position = reader.GetString(5),
                    Blocktime = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Amrp1 = reader.GetDecimal(7),
                    Amrp2 = reader.GetDecimal(8),
                    Amrp3 = reader.GetDecimal(9),
                    Amrpsale = reader.GetDecimal(10),
                    Affinity = reader.GetDecimal(11),
                    Price = reader.GetDecimal(12),
                    PricePerSecond = reader.GetDecimal(13),
                    Insertations = reader.GetInt32(14),
                    AmrConfidence = reader.GetInt32(15),
                    CoefA = reader.GetDecimal(16),
                    CoefB = reader.GetDecimal(17)
                });
            }
            return mediaPlans;
        }

        public async Task<bool> UpdateMediaPlan(MediaPlan mediaPlan)
        {
            await using var command = _dataSource.CreateCommand(
                "UPDATE mediaplan SET chid = @chid, name = @name, position = @position, blocktime = @blocktime, " +
                "amrp1 = @amrp1, amrp2 = @amrp2, amrp3 = @amrp3, amrpsale = @amrpsale, affinity = @affinity, " +
                "price = @price, pricepersecond = @pricepersecond, insertations = @insertations, amrconfidence = @amrconfidence, " +
                "coefa = @coefa, coefb = @coefb " +
                "WHERE xmpid = @xmpid");
            command.Parameters.AddWithValue("xmpid", mediaPlan.xmpid);
            command.Parameters.AddWithValue("chid", mediaPlan.chid);
            command.Parameters.AddWithValue("name", mediaPlan.Name);
            command.Parameters.AddWithValue("position", mediaPlan.Position);
            command.Parameters.AddWithValue("blocktime", (object?)mediaPlan.Blocktime ?? DBNull.Value);
            command.Parameters.AddWithValue("amrp1", mediaPlan.Amrp1);
            command.Parameters.AddWithValue("amrp2", mediaPlan.Amrp2);
            command.Parameters.AddWithValue("amrp3", mediaPlan.Amrp3);
            command.Parameters.AddWithValue("amrpsale", mediaPlan.Amrpsale);
            command.Parameters.AddWithValue("affinity", mediaPlan.Affinity);
            command.Parameters.AddWithValue("price", mediaPlan.Price);
            command.Parameters.AddWithValue("pricepersecond", mediaPlan.PricePerSecond);
            command.Parameters.AddWithValue("insertations", mediaPlan.Insertations);
            command.Parameters.AddWithValue("amrconfidence", mediaPlan.AmrConfidence);
            command.Parameters.AddWithValue("coefa", mediaPlan.CoefA);
            command.Parameters.AddWithValue("coefb", mediaPlan.CoefB);
            return await command.ExecuteNonQueryAsync() > 0;
        }
    }
}
