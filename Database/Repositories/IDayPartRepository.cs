/*
 * Contract listing a client's day parts, chosen by the tv flag.
 */
namespace Database.Repositories
{
    using Database.DTOs.DayPartDTO;
    public interface IDayPartRepository
    {
        Task<IEnumerable<DayPartDTO>> GetAllClientDayParts(int clid, bool tv);
    }
}
