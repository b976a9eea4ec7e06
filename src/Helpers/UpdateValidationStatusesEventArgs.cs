/*
 * Event data carrying an array of integer validation statuses and an IsDelta flag that defaults to
 * false. Outside code can change neither after construction.
 */
namespace CampaignEditor.Helpers
{
    public class UpdateValidationStatusesEventArgs
    {
        public int[] Statuses { get; private set; }
        public bool IsDelta{ get; private set; }
        
        public UpdateValidationStatusesEventArgs(int[] statuses, bool isDelta = false)
        { 
            Statuses = statuses;
            IsDelta = isDelta;
        }

    }
}
