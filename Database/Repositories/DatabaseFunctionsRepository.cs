using Dapper;
using Npgsql;

namespace Database.Repositories
{
    /// <summary>
    /// Work on a whole campaign: removing it with all that hangs on it, and copying one into
    /// another.
    /// </summary>
    public class DatabaseFunctionsRepository : IDatabaseFunctionsRepository
    {
        // The campaign's set-up rows, copied by a duplicate.
        private static readonly string[] SetupTables = { "spot", "goals", "cmpbrand", "cmpchnconfidence", "targetcmp" };
        private readonly NpgsqlDataSource _dataSource;
        public DatabaseFunctionsRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// Every table that hangs on a campaign references it with ON DELETE CASCADE, so the one
        /// statement removes them all in one transaction. False when the campaign does not exist.
        /// </summary>
        public async Task<bool> DeleteCampaign(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("DELETE FROM campaign WHERE cmpid = @cmpid", new { cmpid }) > 0;
        }

        /// <summary>
        /// The new campaign row exists already. Copies the source's set-up rows and, with the
        /// forecast, the media plans of the given version as version 1 with their terms, moved by
        /// the days between the two start dates; terms after the new end date are dropped. All in
        /// one transaction: on failure nothing is copied and false is returned.
        /// </summary>
        public async Task<bool> DuplicateCampaign(int sourceCmpid, int newCmpid, int version, bool withForecast)
        {
            var p = new { sourceCmpid, newCmpid, version };
            await using var connection = await _dataSource.OpenConnectionAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                foreach (var table in SetupTables)
                    await connection.ExecuteAsync(
                        $"CREATE TEMP TABLE copy ON COMMIT DROP AS SELECT * FROM {table} WHERE cmpid = @sourceCmpid; " +
                        $"UPDATE copy SET cmpid = @newCmpid; INSERT INTO {table} SELECT * FROM copy; DROP TABLE copy;", p, transaction);
                if (withForecast)
                {
                    await connection.ExecuteAsync(
                        "CREATE TEMP TABLE xmpmap ON COMMIT DROP AS SELECT xmpid AS oldid, " +
                        "nextval(pg_get_serial_sequence('mediaplan', 'xmpid'))::int AS newid FROM mediaplan WHERE cmpid = @sourceCmpid AND version = @version; " +
                        "CREATE TEMP TABLE copy ON COMMIT DROP AS SELECT m.* FROM mediaplan m JOIN xmpmap ON m.xmpid = oldid; " +
                        "UPDATE copy SET xmpid = newid, cmpid = @newCmpid, version = 1 FROM xmpmap WHERE xmpid = oldid; " +
                        "INSERT INTO mediaplan SELECT * FROM copy; DROP TABLE copy; " +
                        "CREATE TEMP TABLE copy ON COMMIT DROP AS SELECT t.* FROM mediaplanterm t JOIN xmpmap ON t.xmpid = oldid; " +
                        "UPDATE copy SET xmptermid = nextval(pg_get_serial_sequence('mediaplanterm', 'xmptermid')), xmpid = newid, " +
                        "date = date + (SELECT to_date(n.cmpsdate, 'YYYYMMDD') - to_date(s.cmpsdate, 'YYYYMMDD') FROM campaign s, campaign n " +
                        "WHERE s.cmpid = @sourceCmpid AND n.cmpid = @newCmpid) FROM xmpmap WHERE xmpid = oldid; " +
                        "DELETE FROM copy WHERE date > (SELECT to_date(cmpedate, 'YYYYMMDD') FROM campaign WHERE cmpid = @newCmpid); " +
                        "INSERT INTO mediaplanterm SELECT * FROM copy; DROP TABLE copy; " +
                        "INSERT INTO cmpversions (cmpid, version) VALUES (@newCmpid, 1) ON CONFLICT DO NOTHING;", p, transaction);
                }
                await transaction.CommitAsync();
                return true;
            }
            catch (PostgresException)
            {
                return false; // the transaction rolls back as it is disposed
            }
        }
    }
}
