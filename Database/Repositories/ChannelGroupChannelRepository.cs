using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.ChannelGroupDTO;
    public class ChannelGroupChannelRepository : IChannelGroupChannelRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public ChannelGroupChannelRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// The global channel group of every grouped channel, by chid; channels of one group share
        /// one object. A channel standing in several groups gets the one with the lowest chgrid.
        /// </summary>
        public async Task<Dictionary<int, ChannelGroupDTO>> GetChannelGroupsByChid()
        {
            await using var connection = _dataSource.CreateConnection();
            var groups = (await connection.QueryAsync<ChannelGroupDTO>("SELECT * FROM channelgroup")).ToDictionary(group => group.chgrid);
            var links = await connection.QueryAsync<(int chid, int chgrid)>("SELECT chid, chgrid FROM channelgroupchannel ORDER BY chid, chgrid");
            return links.DistinctBy(link => link.chid).ToDictionary(link => link.chid, link => groups[link.chgrid]);
        }
    }
}
