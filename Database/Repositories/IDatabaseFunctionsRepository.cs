/*
 * Contract for removing a whole campaign and for copying one campaign into another.
 */
namespace Database.Repositories
{
    public interface IDatabaseFunctionsRepository
    {
        Task<bool> DeleteCampaign(int cmpid);
        Task<bool> DuplicateCampaign(int sourceCmpid, int newCmpid, int version, bool withForecast);
    }
}
