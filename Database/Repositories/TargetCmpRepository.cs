using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.TargetDTO;
    public class TargetCmpRepository : ITargetCmpRepository
    {
        private readonly NpgsqlDataSource _dataSource;

        public TargetCmpRepository(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        /// <summary>
        /// The campaign's targets, primary first: they give the meaning of Amrp1, Amrp2 and Amrp3.
        /// </summary>
        public async Task<IEnumerable<TargetDTO>> GetTargetsOfCampaign(int cmpid)
        {
            await using var command = _dataSource.CreateCommand(
                "SELECT t.targid, t.targname, t.targown, t.targdesc, t.targdefi, t.targdefp, t.tv " +
                "FROM targetcmp tc JOIN target t ON t.targid = tc.targid WHERE tc.cmpid = @cmpid ORDER BY tc.priority");
            command.Parameters.AddWithValue("cmpid", cmpid);

            var targets = new List<TargetDTO>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                targets.Add(new TargetDTO
                {
                    targid = reader.GetInt32(0), targname = reader.GetString(1), targown = reader.GetInt32(2),
                    targdesc = reader.GetString(3), targdefi = reader.GetString(4), targdefp = reader.GetString(5), tv = reader.GetBoolean(6)
                });
            }
            return targets;
        }
    }
}
