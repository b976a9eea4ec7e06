/*
 * Reads and writes cppvalues rows and the pricelistperiod rows of a price list, using Dapper. Each
 * call takes a connection from the shared NpgsqlDataSource and disposes it when the call ends.
 * Write methods report success as one or more rows affected, so an update or delete that matches
 * nothing returns false instead of throwing. Rows of both tables belong to a price list through
 * plid, which the bulk deletes use.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.CPPValuesDTO;
    public class CPPValuesRepository : ICPPValuesRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public CPPValuesRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<bool> CreateCPPValues(CPPValuesDTO cppValuesDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // The insert has no RETURNING clause, so the caller does not learn the new row's id,
            // and any id set on the DTO is not used.
            return await connection.ExecuteAsync(
                "INSERT INTO cppvalues (plid, stime, etime, days, cpp) VALUES (@plid, @stime, @etime, @days, @cpp)", cppValuesDTO) > 0;
        }

        public async Task<CPPValuesDTO?> GetCPPValuesById(int id)
        {
            await using var connection = _dataSource.CreateConnection();
            // QuerySingleOrDefault yields null when nothing matches and throws if more than one
            // row comes back.
            return await connection.QuerySingleOrDefaultAsync<CPPValuesDTO>("SELECT * FROM cppvalues WHERE id = @id", new { id });
        }

        public async Task<IEnumerable<CPPValuesDTO>> GetAllCPPValuesByPlId(int plid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Returns an empty sequence, not null, when the list has no values.
            return await connection.QueryAsync<CPPValuesDTO>("SELECT * FROM cppvalues WHERE plid = @plid", new { plid });
        }

        public async Task<IEnumerable<CPPValuesDTO>> GetAllCPPValues()
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.QueryAsync<CPPValuesDTO>("SELECT * FROM cppvalues");
        }

        public async Task<bool> UpdateCPPValues(CPPValuesDTO cppValuesDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // Every column except id is overwritten from the DTO, so fields left unset on it
            // replace the stored ones.
            return await connection.ExecuteAsync(
                "UPDATE cppvalues SET plid = @plid, stime = @stime, etime = @etime, days = @days, cpp = @cpp WHERE id = @id", cppValuesDTO) > 0;
        }

        public async Task<bool> DeleteCPPValuesById(int id)
        {
            await using var connection = _dataSource.CreateConnection();
            return await connection.ExecuteAsync("DELETE FROM cppvalues WHERE id = @id", new { id }) > 0;
        }

        public async Task<bool> DeleteCPPValuesByPlid(int plid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Returns false when the list had no values, which is not an error.
            return await connection.ExecuteAsync("DELETE FROM cppvalues WHERE plid = @plid", new { plid }) > 0;
        }

        public async Task<IEnumerable<(DateTime fromdate, DateTime todate)>> GetPricelistPeriodsByPlid(int plid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Columns map onto the tuple by position, so fromdate must stay first. Sorting by
            // fromdate returns periods earliest first.
            return await connection.QueryAsync<(DateTime, DateTime)>(
                "SELECT fromdate, todate FROM pricelistperiod WHERE plid = @plid ORDER BY fromdate", new { plid });
        }

        public async Task<bool> CreatePricelistPeriod(int plid, DateTime fromdate, DateTime todate)
        {
            await using var connection = _dataSource.CreateConnection();
            // Each call opens its own connection, so adding several periods in a loop does not
            // form one transaction, and a failure midway leaves the earlier periods stored.
            return await connection.ExecuteAsync(
                "INSERT INTO pricelistperiod (plid, fromdate, todate) VALUES (@plid, @fromdate, @todate)",
                new { plid, fromdate, todate }) > 0;
        }

        public async Task<bool> DeletePricelistPeriodsByPlid(int plid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Clears every period of the list. This and DeleteCPPValuesByPlid run independently on
            // separate connections.
            return await connection.ExecuteAsync("DELETE FROM pricelistperiod WHERE plid = @plid", new { plid }) > 0;
        }
    }
}
