/*
 * Creates, reads and updates rows of the target table through Dapper. Each method opens its own
 * connection from the injected data source and disposes it when the call ends, and DTO property
 * names bind to the SQL parameters by name.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.TargetDTO;
    public class TargetRepository : ITargetRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public TargetRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<int> CreateTarget(CreateTargetDTO targetDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // RETURNING targid makes the insert yield the generated key, which ExecuteScalarAsync
            // converts to int.
            return await connection.ExecuteScalarAsync<int>(
                "INSERT INTO target (targname, targown, targdesc, targdefi, targdefp, tv) " +
                "VALUES (@targname, @targown, @targdesc, @targdefi, @targdefp, @tv) RETURNING targid", targetDTO);
        }

        public async Task<TargetDTO?> GetTargetById(int targid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Null when no target has this id.
            return await connection.QuerySingleOrDefaultAsync<TargetDTO>("SELECT * FROM target WHERE targid = @targid", new { targid });
        }

        public async Task<bool> UpdateTarget(UpdateTargetDTO targetDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // True when at least one row matched targid; an unknown id gives false rather than an
            // exception.
            return await connection.ExecuteAsync(
                "UPDATE target SET targname = @targname, targown = @targown, targdesc = @targdesc, targdefi = @targdefi, " +
                "targdefp = @targdefp, tv = @tv WHERE targid = @targid", targetDTO) > 0;
        }
    }
}
