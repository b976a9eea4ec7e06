/*
 * Campaign status values for the workspace, ranging from invalid dates to finished.
 */
namespace CampaignEditor.Workspace
{
    public enum WorkspaceCampaignStatus
    {
        InvalidDates = 0,
        NotStarted = 1,
        Running = 2,
        RecentlyFinished = 3,
        Finished = 4
    }
}
