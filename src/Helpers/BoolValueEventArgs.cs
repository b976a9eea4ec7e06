/*
 * Wraps one bool for event handlers; only the constructor sets it.
 */
namespace CampaignEditor.Helpers
{
    public class BoolValueEventArgs
    {
        public bool Value { get; private set; }
        public BoolValueEventArgs(bool value)
        {
            Value = value;
        }
    }
}
