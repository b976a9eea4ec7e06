/*
 * Stores per-channel confidence values of a campaign in the cmpchnconfidence table, where update
 * and delete address a row by its campaign and channel ids. Each method opens its own connection
 * from the shared data source, runs one parameterized Dapper statement and disposes the connection
 * on return. Boolean results are true when at least one row was affected.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    public class CmpChnConfidenceRepository : ICmpChnConfidenceRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public CmpChnConfidenceRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<bool> CreateCmpChnConfidence(CmpChnConfidence cmpChnConfidence)
        {
            await using var connection = _dataSource.CreateConnection();
            // Dapper binds cmpid, chid and confidence from the entity's members by name; a
            // rejected insert throws a PostgresException rather than returning false.
            return await connection.ExecuteAsync(
                "INSERT INTO cmpchnconfidence (cmpid, chid, confidence) VALUES (@cmpid, @chid, @confidence)", cmpChnConfidence) > 0;
        }

        public async Task<IEnumerable<CmpChnConfidence>> GetAllCmpChnConfidences(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Without ORDER BY the row order is unspecified; a campaign with no rows gives an
            // empty sequence.
            return await connection.QueryAsync<CmpChnConfidence>("SELECT * FROM cmpchnconfidence WHERE cmpid = @cmpid", new { cmpid });
        }

        public async Task<bool> UpdateCmpChnConfidence(CmpChnConfidence cmpChnConfidence)
        {
            await using var connection = _dataSource.CreateConnection();
            // Only confidence is written; a missing row gives false and is not inserted.
            return await connection.ExecuteAsync(
                "UPDATE cmpchnconfidence SET confidence = @confidence WHERE cmpid = @cmpid AND chid = @chid", cmpChnConfidence) > 0;
        }

        public async Task<bool> DeleteCmpChnConfidence(int cmpid, int chid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("DELETE FROM cmpchnconfidence WHERE cmpid = @cmpid AND chid = @chid", new { cmpid, chid }) > 0;
        }

        public async Task<bool> DeleteCmpChnConfidenceByCmpid(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // False when the campaign had no rows, so false here does not mean an error.
            return await connection.ExecuteAsync("DELETE FROM cmpchnconfidence WHERE cmpid = @cmpid", new { cmpid }) > 0;
        }
    }
}
