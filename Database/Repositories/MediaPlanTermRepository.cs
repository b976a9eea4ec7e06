using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class MediaPlanTermRepository : IMediaPlanTermRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public MediaPlanTermRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        /// <summary>
        /// The terms of every program of one forecast version, by program and date.
        /// </summary>
        public async Task<IEnumerable<MediaPlanTerm>> GetAllMediaPlanTermsByCmpid(int cmpid, int version)
        {
            await using var command = _dataSource.CreateCommand(
                "SELECT t.xmptermid, t.xmpid, t.date, t.spotcode FROM mediaplanterm t " +
                "JOIN mediaplan m ON m.xmpid = t.xmpid WHERE m.cmpid = @cmpid AND m.version = @version " +
                "ORDER BY t.xmpid, t.date");
            command.Parameters.AddWithValue("cmpid", cmpid);
            command.Parameters.AddWithValue("version", version);

            var terms = new List<MediaPlanTerm>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                terms.Add(new MediaPlanTerm
                {
                    Xmptermid = reader.GetInt32(0),
                    Xmpid = reader.GetInt32(1),
                    Date = reader.GetFieldValue<DateOnly>(2),
                    Spotcode = reader.IsDBNull(3) ? null : reader.GetString(3)
                });
            }
            return terms;
        }

        /// <summary>
        /// Writes the spots placed in a term; an empty code is stored as NULL.
        /// </summary>
        public async Task<bool> UpdateMediaPlanTerm(MediaPlanTerm mediaPlanTerm)
        {
            await using var command = _dataSource.CreateCommand(
                "UPDATE mediaplanterm SET spotcode = @spotcode WHERE xmptermid = @xmptermid");
            command.Parameters.AddWithValue("xmptermid", mediaPlanTerm.Xmptermid);
            command.Parameters.AddWithValue("spotcode",
                string.IsNullOrEmpty(mediaPlanTerm.Spotcode) ? DBNull.Value : mediaPlanTerm.Spotcode);
            return await command.ExecuteNonQueryAsync() > 0;
        }
    }
}
