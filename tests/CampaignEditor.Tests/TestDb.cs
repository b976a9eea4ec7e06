/*
 * Gives the test classes one shared PostgreSQL data source and insert helpers that return
 * generated keys. The data source is built on first use from an environment variable. Each helper
 * opens its own connection through that data source.
 */
using Dapper;
using Npgsql;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// The test database: the connection string stands in CAMPAIGNEDITOR_TEST_DB, and the database
    /// holds Database/schema.sql (.ci/run sets both up).
    /// </summary>
    public static class TestDb
    {
        /// <summary>
        /// Lazy delays reading the variable until a test first uses DataSource; if the variable is
        /// missing, that first use throws InvalidOperationException with the message.
        /// </summary>
        private static readonly Lazy<NpgsqlDataSource> _dataSource = new(() => NpgsqlDataSource.Create(
            Environment.GetEnvironmentVariable("CAMPAIGNEDITOR_TEST_DB")
            ?? throw new InvalidOperationException("Set CAMPAIGNEDITOR_TEST_DB to the test database's connection string.")));

        public static NpgsqlDataSource DataSource => _dataSource.Value;

        /// <summary>
        /// Each call opens and disposes its own connection, and Dapper converts the first column of
        /// the first row to int.
        /// </summary>
        public static async Task<int> Scalar(string sql, object? param = null)
        {
            await using var connection = DataSource.CreateConnection();
            return await connection.ExecuteScalarAsync<int>(sql, param);
        }

        /// <summary>
        /// Dates are passed as yyyyMMdd strings; a new client is made for each campaign so no two
        /// campaigns share a clid.
        /// </summary>
        public static async Task<int> NewCampaign(string sdate = "20300101", string edate = "20300110")
        {
            int clid = await Scalar("INSERT INTO client (clname) VALUES ('client') RETURNING clid");
            // The GUID suffix keeps campaign names apart across tests and runs.
            return await Scalar("INSERT INTO campaign (clid, cmpname, cmpsdate, cmpedate) VALUES (@clid, @name, @sdate, @edate) RETURNING cmpid",
                new { clid, name = "cmp" + Guid.NewGuid().ToString("N")[..10], sdate, edate });
        }

        public static Task<int> NewUser(string name) =>
            Scalar("INSERT INTO users (usrname, usrpass) VALUES (@name, 'secret') RETURNING usrid", new { name });

        /// <summary>
        /// chrdsid is a random number from 1,000,000 up, so channels made by different tests don't
        /// collide except by chance.
        /// </summary>
        public static Task<int> NewChannel(bool active = true) =>
            Scalar("INSERT INTO channel (chname, chrdsid, active) VALUES ('channel', @chrdsid, @active) RETURNING chid",
                new { chrdsid = Random.Shared.Next(1_000_000, int.MaxValue), active });
    }
}
