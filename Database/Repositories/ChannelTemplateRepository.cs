/*
 * Stores and looks up channel template files in channeltemplate with Dapper, each call on its own
 * connection. Name lookups trim the stored name and compare both sides in lower case, so a stored
 * "Month Plan " matches "MONTH PLAN", but the caller's name is not trimmed. The two best-template
 * queries consider templates of a given type dated on or before a target date, pick the latest
 * date, and break ties with the highest id. They return null when none qualifies; one matches by
 * name, the other by a channel link in templategroup.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.ChannelTemplateDTO;
    public class ChannelTemplateRepository : IChannelTemplateRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public ChannelTemplateRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<int> CreateChannelTemplate(CreateChannelTemplateDTO channelTemplateDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // RETURNING id hands back the key the database assigned. The file bytes go in one
            // parameter, so the whole file travels with the insert.
            return await connection.ExecuteScalarAsync<int>(
                "INSERT INTO channeltemplate (name, templatedate, filename, filedata, templatetype) " +
                "VALUES (@name, @templatedate, @filename, @filedata, @templatetype) RETURNING id", channelTemplateDTO);
        }

        public async Task<ChannelTemplateDTO?> GetChannelTemplateById(int id)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QuerySingleOrDefaultAsync<ChannelTemplateDTO>("SELECT * FROM channeltemplate WHERE id = @id", new { id });
        }

        public async Task<IEnumerable<ChannelTemplateDTO>> GetAllChannelTemplates()
        {
            await using var connection = _dataSource.CreateConnection();
            // SELECT * pulls every file's bytes as well, so this loads all template data into
            // memory.
            return await connection.QueryAsync<ChannelTemplateDTO>("SELECT * FROM channeltemplate");
        }

        /// <summary>
        /// Names match ignoring case, as the order templates window groups them.
        /// </summary>
        public async Task<IEnumerable<ChannelTemplateDTO>> GetChannelTemplatesByName(string name)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<ChannelTemplateDTO>("SELECT * FROM channeltemplate WHERE lower(trim(name)) = lower(@name)", new { name });
        }

        /// <summary>
        /// The newest template of that name and type dated on or before the target date, or null.
        /// </summary>
        public async Task<ChannelTemplateDTO?> GetBestChannelTemplateByName(string name, DateOnly targetDate, string templatetype)
        {
            await using var connection = _dataSource.CreateConnection();
            // LIMIT 1 with QueryFirstOrDefault takes the top row. With two templates on the same
            // qualifying date, ids 4 and 9, the one with id 9 is returned.
            return await connection.QueryFirstOrDefaultAsync<ChannelTemplateDTO>(
                "SELECT * FROM channeltemplate WHERE lower(trim(name)) = lower(@name) AND templatetype = @templatetype " +
                "AND templatedate <= @targetDate ORDER BY templatedate DESC, id DESC LIMIT 1", new { name, targetDate, templatetype });
        }

        /// <summary>
        /// The newest template of that type linked to the channel and dated on or before the target
        /// date, or null.
        /// </summary>
        public async Task<ChannelTemplateDTO?> GetBestChannelTemplateByChannel(int chid, DateOnly targetDate, string templatetype)
        {
            await using var connection = _dataSource.CreateConnection();
            // A template linked to the channel more than once still yields a single row because of
            // LIMIT 1. The template's name plays no part in this lookup.
            return await connection.QueryFirstOrDefaultAsync<ChannelTemplateDTO>(
                "SELECT t.* FROM channeltemplate t JOIN templategroup g ON g.templateid = t.id WHERE g.chid = @chid " +
                "AND t.templatetype = @templatetype AND t.templatedate <= @targetDate ORDER BY t.templatedate DESC, t.id DESC LIMIT 1",
                new { chid, targetDate, templatetype });
        }

        public async Task<bool> UpdateChannelTemplate(UpdateChannelTemplateDTO channelTemplateDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // Rewrites every column including filedata, so an update must carry the file bytes
            // even when only the name changed.
            return await connection.ExecuteAsync(
                "UPDATE channeltemplate SET name = @name, templatedate = @templatedate, filename = @filename, filedata = @filedata, " +
                "templatetype = @templatetype WHERE id = @id", channelTemplateDTO) > 0;
        }

        /// <summary>
        /// The template's channel links go with it (templategroup cascades).
        /// </summary>
        public async Task<bool> DeleteChannelTemplate(int id)
        {
            await using var connection = _dataSource.CreateConnection();
            // Returns false if no template had that id.
            return await connection.ExecuteAsync("DELETE FROM channeltemplate WHERE id = @id", new { id }) > 0;
        }
    }
}
