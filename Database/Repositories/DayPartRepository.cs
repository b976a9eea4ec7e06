using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.DayPartDTO;
    public class DayPartRepository : IDayPartRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public DayPartRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public async Task<IEnumerable<DayPartDTO>> GetAllClientDayParts(int clid, bool tv)
        {
            await using var command = _dataSource.CreateCommand(
                "SELECT dpid, clid, name, days, tv FROM daypart WHERE clid = @clid AND tv = @tv ORDER BY dpid");
            command.Parameters.AddWithValue("clid", clid);
            command.Parameters.AddWithValue("tv", tv);

            var dayParts = new List<DayPartDTO>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                dayParts.Add(new DayPartDTO(reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3), reader.GetBoolean(4)));
            return dayParts;
        }
    }
}
