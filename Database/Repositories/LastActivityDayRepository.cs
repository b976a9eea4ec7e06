/*
 * Stores one last activity day per channel and month in lastactivityday, with rows found by
 * chrdsid and the month their date falls in. Writes turn the entity's DateTime into a DateOnly, so
 * only the day is kept. Update and delete share the SameMonth condition, so the date they are
 * given picks a month, not an exact day, and an update can move the stored day anywhere within
 * that month. Each call opens its own connection from the shared data source.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.Entities;
    /// <summary>
    /// A channel has one last activity day a month, so update and delete find the row by the
    /// channel and the month of the entity's date.
    /// </summary>
    public class LastActivityDayRepository : ILastActivityDayRepository
    {
        /// <summary>
        /// date_trunc maps both sides to the first of their month, so any day of the month matches;
        /// the cast makes the parameter compare as a date.
        /// </summary>
        private const string SameMonth = "chrdsid = @chrdsid AND date_trunc('month', date) = date_trunc('month', @date::date)";
        private readonly NpgsqlDataSource _dataSource;
        public LastActivityDayRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        public async Task<bool> CreateLastActivityDay(LastActivityDayEntity lastActivityDay)
        {
            await using var connection = _dataSource.CreateConnection();
            // DateOnly.FromDateTime drops the time of day before the row is written.
            return await connection.ExecuteAsync("INSERT INTO lastactivityday (chrdsid, date) VALUES (@chrdsid, @date)",
                new { lastActivityDay.chrdsid, date = DateOnly.FromDateTime(lastActivityDay.date) }) > 0;
        }

        public async Task<IEnumerable<LastActivityDayEntity>> GetMonthLastActivityDays(int year, int month)
        {
            // An invalid year or month makes this constructor throw before any connection opens.
            var first = new DateOnly(year, month, 1);
            await using var connection = _dataSource.CreateConnection();
            // The exclusive bound first.AddMonths(1) covers the whole month whatever its length:
            // month 2 gives the first of month 2 up to but not including the first of month 3.
            return await connection.QueryAsync<LastActivityDayEntity>(
                "SELECT chrdsid, date FROM lastactivityday WHERE date >= @first AND date < @next", new { first, next = first.AddMonths(1) });
        }

        public async Task<bool> UpdateLastActivityDay(LastActivityDayEntity lastActivityDay)
        {
            await using var connection = _dataSource.CreateConnection();
            // The new date both selects the row by its month and replaces the stored day, so a
            // date in another month matches nothing and returns false.
            return await connection.ExecuteAsync("UPDATE lastactivityday SET date = @date WHERE " + SameMonth,
                new { lastActivityDay.chrdsid, date = DateOnly.FromDateTime(lastActivityDay.date) }) > 0;
        }

        public async Task<bool> DeleteLastActivityDayByChrdsid(LastActivityDayEntity lastActivityDay)
        {
            await using var connection = _dataSource.CreateConnection();
            // Removes every row of the channel in that month, whatever day is stored.
            return await connection.ExecuteAsync("DELETE FROM lastactivityday WHERE " + SameMonth,
                new { lastActivityDay.chrdsid, date = DateOnly.FromDateTime(lastActivityDay.date) }) > 0;
        }
    }
}
