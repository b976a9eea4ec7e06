using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.TargetDTO;
    public class TargetCmpRepository : ITargetCmpRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public TargetCmpRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// The campaign's targets, primary first: they give the meaning of Amrp1, Amrp2 and Amrp3.
        /// </summary>
        public async Task<IEnumerable<TargetDTO>> GetTargetsOfCampaign(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<TargetDTO>(
                "SELECT t.* FROM targetcmp tc JOIN target t ON t.targid = tc.targid WHERE tc.cmpid = @cmpid ORDER BY tc.priority", new { cmpid });
        }
    }
}
