/*
 * Reads one client's day parts, restricted by the tv flag to the rows whose tv column matches and
 * ordered by dpid, opening a fresh connection per call; a client without rows gives an empty
 * sequence.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.DayPartDTO;
    public class DayPartRepository : IDayPartRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public DayPartRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<IEnumerable<DayPartDTO>> GetAllClientDayParts(int clid, bool tv)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<DayPartDTO>("SELECT * FROM daypart WHERE clid = @clid AND tv = @tv ORDER BY dpid", new { clid, tv });
        }
    }
}
