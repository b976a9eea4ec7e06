using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.SpotDTO;
    public class SpotRepository : ISpotRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public SpotRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public async Task<IEnumerable<SpotDTO>> GetSpotsByCmpid(int cmpid)
        {
            await using var command = _dataSource.CreateCommand(
                "SELECT cmpid, spotcode, spotname, spotlength, ignore FROM spot WHERE cmpid = @cmpid ORDER BY spotcode");
            command.Parameters.AddWithValue("cmpid", cmpid);

            var spots = new List<SpotDTO>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                spots.Add(new SpotDTO(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetBoolean(4)));
            return spots;
        }
    }
}
