using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class MediaPlanTermRepository : IMediaPlanTermRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public MediaPlanTermRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// The terms of every program of one forecast version, by program and date.
        /// </summary>
        public async Task<IEnumerable<MediaPlanTerm>> GetAllMediaPlanTermsByCmpid(int cmpid, int version)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<MediaPlanTerm>(
                "SELECT t.* FROM mediaplanterm t JOIN mediaplan m ON m.xmpid = t.xmpid " +
                "WHERE m.cmpid = @cmpid AND m.version = @version ORDER BY t.xmpid, t.date", new { cmpid, version });
        }

        /// <summary>
        /// Writes the spots placed in a term; an empty code is stored as NULL.
        /// </summary>
        public async Task<bool> UpdateMediaPlanTerm(MediaPlanTerm mediaPlanTerm)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("UPDATE mediaplanterm SET spotcode = @spotcode WHERE xmptermid = @xmptermid",
                new { xmptermid = mediaPlanTerm.Xmptermid, spotcode = string.IsNullOrEmpty(mediaPlanTerm.Spotcode) ? null : mediaPlanTerm.Spotcode }) > 0;
        }
    }
}
