using Npgsql;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// The test database: the connection string stands in CAMPAIGNEDITOR_TEST_DB, and the database
    /// holds Database/schema.sql (.ci/run sets both up).
    /// </summary>
    public static class TestDb
    {
        private static readonly Lazy<NpgsqlDataSource> _dataSource = new(() => NpgsqlDataSource.Create(
            Environment.GetEnvironmentVariable("CAMPAIGNEDITOR_TEST_DB")
            ?? throw new InvalidOperationException("Set CAMPAIGNEDITOR_TEST_DB to the test database's connection string.")));

        public static NpgsqlDataSource DataSource => _dataSource.Value;
    }
}
