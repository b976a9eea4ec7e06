/*
 * Keeps the version rows of campaigns in cmpversions, each addressed by campaign and version
 * number and carrying approved and sent flags, notes and a recalculate-seasonality flag. Each call
 * opens its own connection from the shared data source and runs one Dapper statement. The three
 * latest-version queries take the maximum version over all rows, over approved rows or over sent
 * rows. Approval and sending are therefore tracked per version, and the latest approved version
 * can differ from the latest sent or latest version.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.CmpVersionsDTO;
    public class CmpVersionsRepository : ICmpVersionsRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public CmpVersionsRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// With the defaults, a new version has an empty note and asks for seasonality to be
        /// recalculated.
        /// </summary>
        public async Task<bool> CreateCmpVersions(int cmpid, int version, bool isApproved, bool isSent, string notes = "", bool recalculateSeasonality = true)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync(
                "INSERT INTO cmpversions (cmpid, version, isapproved, issent, notes, recalculateseasonality) " +
                "VALUES (@cmpid, @version, @isApproved, @isSent, @notes, @recalculateSeasonality)",
                new { cmpid, version, isApproved, isSent, notes, recalculateSeasonality }) > 0;
        }

        public async Task<bool> DeleteCmpVersions(int cmpid, int version)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("DELETE FROM cmpversions WHERE cmpid = @cmpid AND version = @version", new { cmpid, version }) > 0;
        }

        public async Task<bool> DeleteAllCampaignCmpVersions(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("DELETE FROM cmpversions WHERE cmpid = @cmpid", new { cmpid }) > 0;
        }

        public async Task<int?> GetLatestApprovedVersion(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // max over no rows yields SQL NULL, which comes back as null: a campaign with no
            // approved version gives null, not 0.
            return await connection.ExecuteScalarAsync<int?>("SELECT max(version) FROM cmpversions WHERE cmpid = @cmpid AND isapproved", new { cmpid });
        }

        public async Task<int?> GetLatestSentVersion(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Example: version 1 sent, version 2 approved and version 3 neither give 1 here, 2
            // from GetLatestApprovedVersion and 3 from GetLatestVersion.
            return await connection.ExecuteScalarAsync<int?>("SELECT max(version) FROM cmpversions WHERE cmpid = @cmpid AND issent", new { cmpid });
        }

        public async Task<int?> GetLatestVersion(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Counts every version whatever its flags; null when the campaign has no versions.
            return await connection.ExecuteScalarAsync<int?>("SELECT max(version) FROM cmpversions WHERE cmpid = @cmpid", new { cmpid });
        }

        /// <summary>
        /// False when the version does not exist.
        /// </summary>
        public async Task<bool> GetRecalculateSeasonality(int cmpid, int version)
        {
            await using var connection = _dataSource.CreateConnection();
            // ExecuteScalar reads the first column of the first row; a missing row or a NULL
            // column gives null, which ?? turns into false, so these cases look the same as a
            // stored false.
            return await connection.ExecuteScalarAsync<bool?>(
                "SELECT recalculateseasonality FROM cmpversions WHERE cmpid = @cmpid AND version = @version", new { cmpid, version }) ?? false;
        }

        public async Task<bool> UpdateRecalculateSeasonality(int cmpid, int version, bool value)
        {
            await using var connection = _dataSource.CreateConnection();
            // False when the version row does not exist; no row is created.
            return await connection.ExecuteAsync(
                "UPDATE cmpversions SET recalculateseasonality = @value WHERE cmpid = @cmpid AND version = @version",
                new { cmpid, version, value }) > 0;
        }

        public async Task<bool> UpdateCmpVersions(CmpVersionsDTO cmpVersions)
        {
            await using var connection = _dataSource.CreateConnection();
            // All four editable columns are written from the DTO at once, so any field left at its
            // default overwrites the stored value; cmpid and version only select the row.
            return await connection.ExecuteAsync(
                "UPDATE cmpversions SET isapproved = @isApproved, issent = @isSent, notes = @notes, " +
                "recalculateseasonality = @recalculateSeasonality WHERE cmpid = @cmpid AND version = @version", cmpVersions) > 0;
        }

        public async Task<IEnumerable<CmpVersionsDTO>> GetCampaignVersions(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Ascending by version, so the last element is the version GetLatestVersion reports.
            return await connection.QueryAsync<CmpVersionsDTO>("SELECT * FROM cmpversions WHERE cmpid = @cmpid ORDER BY version", new { cmpid });
        }
    }
}
