using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.DPTimeDTO;
    public class DPTimeRepository : IDPTimeRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public DPTimeRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public async Task<IEnumerable<DPTimeDTO>> GetAllDPTimesByDPId(int dpid)
        {
            await using var command = _dataSource.CreateCommand(
                "SELECT dpid, stime, etime FROM dptime WHERE dpid = @dpid ORDER BY stime");
            command.Parameters.AddWithValue("dpid", dpid);

            var times = new List<DPTimeDTO>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                times.Add(new DPTimeDTO { dpid = reader.GetInt32(0), stime = reader.GetString(1), etime = reader.GetString(2) });
            return times;
        }
    }
}
