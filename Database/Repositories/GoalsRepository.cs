/*
 * Reads the goals row of a campaign, null when there is none; QuerySingleOrDefault throws when the
 * campaign has more than one goals row.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.GoalsDTO;
    public class GoalsRepository : IGoalsRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public GoalsRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<GoalsDTO?> GetGoalsByCmpid(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QuerySingleOrDefaultAsync<GoalsDTO>("SELECT * FROM goals WHERE cmpid = @cmpid", new { cmpid });
        }
    }
}
