using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.GoalsDTO;
    public class GoalsRepository : IGoalsRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public GoalsRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public async Task<GoalsDTO?> GetGoalsByCmpid(int cmpid)
        {
            await using var command = _dataSource.CreateCommand("SELECT cmpid, grp, ins, budget FROM goals WHERE cmpid = @cmpid");
            command.Parameters.AddWithValue("cmpid", cmpid);

            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                return null;
            return new GoalsDTO { cmpid = reader.GetInt32(0), grp = reader.GetDecimal(1), ins = reader.GetInt32(2), budget = reader.GetDecimal(3) };
        }
    }
}
