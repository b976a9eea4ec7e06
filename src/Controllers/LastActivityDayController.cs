/*
 * Passes last-activity-day operations straight to an injected repository, working on the entity
 * type directly instead of a DTO, with reads grouped by year and month.
 */
using Database.Entities;
using Database.Repositories;

namespace CampaignEditor.Controllers;
public class LastActivityDayController
{
    private readonly ILastActivityDayRepository _repository;
    public LastActivityDayController(ILastActivityDayRepository repository)
    {
        // Fails fast on a null repository so later calls never meet a missing reference.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<bool> CreateLastActivityDay(LastActivityDayEntity lastActivityDay)
    {
        return await _repository.CreateLastActivityDay(lastActivityDay);
    }
    /// <summary>
    /// Year and month are forwarded unchecked, so any range check on month is left to the
    /// repository.
    /// </summary>
    public async Task<IEnumerable<LastActivityDayEntity>> GetMonthLastActivityDays(int year, int month)
    {
        return await _repository.GetMonthLastActivityDays(year, month);
    }
    public async Task<bool> UpdateLastActivityDay(LastActivityDayEntity lastActivityDay)
    {
        return await _repository.UpdateLastActivityDay(lastActivityDay);
    }
    /// <summary>
    /// The whole entity goes to the repository, which decides which of its fields select the row to
    /// delete.
    /// </summary>
    public async Task<bool> DeleteLastActivityDayByChrdsid(LastActivityDayEntity lastActivityDay)
    {
        return await _repository.DeleteLastActivityDayByChrdsid(lastActivityDay);
    }
}
