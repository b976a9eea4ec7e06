/*
 * Loads, updates and inserts campaign rows with Dapper, opening a fresh connection from the data
 * source for each call. The insert leaves cmpid to the database and returns the generated value.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO;
    public class CampaignRepository : ICampaignRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public CampaignRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<CampaignDTO?> GetCampaignById(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QuerySingleOrDefaultAsync<CampaignDTO>("SELECT * FROM campaign WHERE cmpid = @cmpid", new { cmpid });
        }

        public async Task<IEnumerable<CampaignDTO>> GetCampaignsByClientId(int clid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<CampaignDTO>("SELECT * FROM campaign WHERE clid = @clid", new { clid });
        }

        public async Task<bool> UpdateCampaign(UpdateCampaignDTO campaignDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // Writes every column except cmpid, which only selects the row, and never writes
            // hasSpecialPermissions. Returns false if no campaign has that id.
            return await connection.ExecuteAsync(
                "UPDATE campaign SET clid = @clid, cmpname = @cmpname, cmpsdate = @cmpsdate, cmpedate = @cmpedate, " +
                "tv = @tv, active = @active, cancelled = @cancelled WHERE cmpid = @cmpid", campaignDTO) > 0;
        }

        public async Task<int> CreateCampaign(CampaignDTO campaignDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // RETURNING cmpid makes the insert yield the new key, which ExecuteScalar reads; any
            // cmpid on the DTO is ignored.
            return await connection.ExecuteScalarAsync<int>(
                "INSERT INTO campaign (clid, cmpname, cmpsdate, cmpedate, tv, active, cancelled) " +
                "VALUES (@clid, @cmpname, @cmpsdate, @cmpedate, @tv, @active, @cancelled) RETURNING cmpid", campaignDTO);
        }
    }
}
