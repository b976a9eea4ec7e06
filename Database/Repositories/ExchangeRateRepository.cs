/*
 * Keeps exchange rates per currency, each row a rate starting on its fromdate and, as the queries
 * read it, holding until the next row of the same currency starts. Lookups therefore search
 * backwards from a date instead of matching it exactly, while update and delete address a row by
 * its start date and currency code. Each call opens its own connection from the shared data
 * source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.ExchangeRateDTO;
    public class ExchangeRateRepository : IExchangeRateRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public ExchangeRateRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<bool> CreateExchangeRate(ExchangeRateDTO exchangeRateDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // Dapper binds fromDate, currencyCode and rate from the DTO's members by name.
            return await connection.ExecuteAsync(
                "INSERT INTO exchangerate (fromdate, currencycode, rate) VALUES (@fromDate, @currencyCode, @rate)", exchangeRateDTO) > 0;
        }

        /// <summary>
        /// The rate in force on the date: the one with the latest start on or before it, or null.
        /// </summary>
        public async Task<ExchangeRateDTO?> GetExchangeRate(DateOnly date, string currencyCode)
        {
            await using var connection = _dataSource.CreateConnection();
            // Example: with rates starting on days 10 and 40, a request for day 25 returns the
            // day-10 row and one for day 5 returns null.
            return await connection.QueryFirstOrDefaultAsync<ExchangeRateDTO>(
                "SELECT * FROM exchangerate WHERE currencycode = @currencyCode AND fromdate <= @date ORDER BY fromdate DESC LIMIT 1",
                new { date, currencyCode });
        }

        public async Task<IEnumerable<ExchangeRateDTO>> GetAllExchangeRates()
        {
            await using var connection = _dataSource.CreateConnection();
            // Every currency, in no specified order.
            return await connection.QueryAsync<ExchangeRateDTO>("SELECT * FROM exchangerate");
        }

        /// <summary>
        /// The rate in force at the start and every change up to the end, by date.
        /// </summary>
        public async Task<IEnumerable<ExchangeRateDTO>> GetExchangeRatesForCampaignDuration(DateOnly startDate, DateOnly endDate, string currencyCode)
        {
            await using var connection = _dataSource.CreateConnection();
            // The subquery finds the start of the rate already in force on startDate; when there
            // is none, coalesce falls back to startDate, so only rates starting inside the range
            // are returned. Example: starts on days 10, 40 and 70 with a range of days 25 to 60
            // give the day-10 and day-40 rows.
            return await connection.QueryAsync<ExchangeRateDTO>(
                "SELECT * FROM exchangerate WHERE currencycode = @currencyCode AND fromdate <= @endDate AND fromdate >= " +
                "coalesce((SELECT max(fromdate) FROM exchangerate WHERE currencycode = @currencyCode AND fromdate <= @startDate), @startDate) " +
                "ORDER BY fromdate", new { startDate, endDate, currencyCode });
        }

        public async Task<bool> UpdateExchangeRate(ExchangeRateDTO exchangeRateDTO)
        {
            await using var connection = _dataSource.CreateConnection();
            // Only the rate changes; moving a rate to another start date takes a delete and a
            // create.
            return await connection.ExecuteAsync(
                "UPDATE exchangerate SET rate = @rate WHERE fromdate = @fromDate AND currencycode = @currencyCode", exchangeRateDTO) > 0;
        }

        public async Task<bool> DeleteExchangeRate(DateOnly fromDate, string currencyCode)
        {
            await using var connection = _dataSource.CreateConnection();
            // False when no rate starts on that date for the currency.
            return await connection.ExecuteAsync(
                "DELETE FROM exchangerate WHERE fromdate = @fromDate AND currencycode = @currencyCode", new { fromDate, currencyCode }) > 0;
        }
    }
}
