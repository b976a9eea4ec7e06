/*
 * Lists channel groups and writes back a group's name, national flag and priority, each call on
 * its own connection from the data source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.ChannelGroupDTO;
    public class ChannelGroupRepository : IChannelGroupRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public ChannelGroupRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<ChannelGroupDTO>> GetAllChannelGroups()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<ChannelGroupDTO>("SELECT * FROM channelgroup");
        }

        public async Task<bool> UpdateChannelGroup(UpdateChannelGroupDTO channelGroupDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // The parameter names match UpdateChannelGroupDTO's property names. chgrid only picks
            // the row, and false means no group had that id.
            return await connection.ExecuteAsync(
                "UPDATE channelgroup SET chgrname = @chgrname, isnational = @IsNational, priority = @Priority WHERE chgrid = @chgrid",
                channelGroupDTO) > 0;
        }
    }
}
