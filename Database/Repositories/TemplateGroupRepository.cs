/*
 * Stores the links between a template and channels, one templategroup row per template id and chid
 * pair, with create, lookup, list and delete operations. Each method opens and disposes its own
 * connection from the shared data source, so a delete followed by creates runs as separate
 * statements rather than in one transaction.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.TemplateGroupDTO;
    public class TemplateGroupRepository : ITemplateGroupRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public TemplateGroupRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<int> CreateTemplateGroup(CreateTemplateGroupDTO templateGroupDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // Returns the id the database generated for the new row.
            return await connection.ExecuteScalarAsync<int>(
                "INSERT INTO templategroup (templateid, chid) VALUES (@templateid, @chid) RETURNING id", templateGroupDTO);
        }

        public async Task<TemplateGroupDTO?> GetTemplateGroupById(int id)
        {
            await using var connection = _dataSource.CreateConnection();
            // Null when no row has this id; QuerySingleOrDefault throws if more than one row
            // matches.
            return await connection.QuerySingleOrDefaultAsync<TemplateGroupDTO>("SELECT * FROM templategroup WHERE id = @id", new { id });
        }

        public async Task<IEnumerable<TemplateGroupDTO>> GetAllTemplateGroups()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<TemplateGroupDTO>("SELECT * FROM templategroup");
        }

        public async Task<IEnumerable<TemplateGroupDTO>> GetTemplateGroupsByTemplateId(int templateId)
        {
            await using var connection = _dataSource.CreateConnection();
            // An unknown template id gives an empty sequence, not null.
            return await connection.QueryAsync<TemplateGroupDTO>("SELECT * FROM templategroup WHERE templateid = @templateId", new { templateId });
        }

        public async Task<bool> DeleteTemplateGroupsByTemplateId(int templateId)
        {
            await using var connection = _dataSource.CreateConnection();
            // False when the template had no groups, so false here does not mean the delete
            // failed.
            return await connection.ExecuteAsync("DELETE FROM templategroup WHERE templateid = @templateId", new { templateId }) > 0;
        }

        public async Task<bool> DeleteTemplateGroupById(int id)
        {
            await using var connection = _dataSource.CreateConnection();
            // True only if a row with this id existed and was removed.
            return await connection.ExecuteAsync("DELETE FROM templategroup WHERE id = @id", new { id }) > 0;
        }
    }
}
