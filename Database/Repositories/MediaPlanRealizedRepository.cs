using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class MediaPlanRealizedRepository : IMediaPlanRealizedRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public MediaPlanRealizedRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public async Task<IEnumerable<MediaPlanRealized>> GetAllMediaPlansRealizedByCmpid(int cmpid)
        {
            await using var command = _dataSource.CreateCommand("SELECT id, chid FROM mediaplanrealized WHERE cmpid = @cmpid ORDER BY id");
            command.Parameters.AddWithValue("cmpid", cmpid);

            var realized = new List<MediaPlanRealized>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                realized.Add(new MediaPlanRealized { id = reader.GetInt32(0), chid = reader.IsDBNull(1) ? null : reader.GetInt32(1) });
            return realized;
        }
    }
}
