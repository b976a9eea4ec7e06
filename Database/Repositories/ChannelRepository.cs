/*
 * Reads channels with Dapper: all of them, only those whose active flag is set, or the one with a
 * given chrdsid.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.ChannelDTO;
    public class ChannelRepository : IChannelRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public ChannelRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<ChannelDTO>> GetAllChannels()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<ChannelDTO>("SELECT * FROM channel");
        }

        public async Task<IEnumerable<ChannelDTO>> GetAllActiveChannels()
        {
            await using var connection = _dataSource.CreateConnection();
            // Rows whose active is null are also left out, since WHERE keeps only true values.
            return await connection.QueryAsync<ChannelDTO>("SELECT * FROM channel WHERE active");
        }

        public async Task<ChannelDTO?> GetChannelByChrdsid(int chrdsid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Throws if several channels share the chrdsid, and returns null when none does.
            return await connection.QuerySingleOrDefaultAsync<ChannelDTO>("SELECT * FROM channel WHERE chrdsid = @chrdsid", new { chrdsid });
        }
    }
}
