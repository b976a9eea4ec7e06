/*
 * Contract for each channel's last activity day, by chrdsid, read a month at a time; delete takes
 * the whole entity because its date selects the month.
 */
namespace Database.Repositories
{
    using Database.Entities;
    public interface ILastActivityDayRepository
    {
        Task<bool> CreateLastActivityDay(LastActivityDayEntity lastActivityDay);
        Task<IEnumerable<LastActivityDayEntity>> GetMonthLastActivityDays(int year, int month);
        Task<bool> UpdateLastActivityDay(LastActivityDayEntity lastActivityDay);
        Task<bool> DeleteLastActivityDayByChrdsid(LastActivityDayEntity lastActivityDay);
    }
}
