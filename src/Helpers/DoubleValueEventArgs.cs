/*
 * Wraps one double for event handlers; only the constructor sets it.
 */
namespace CampaignEditor.Helpers
{
    public class DoubleValueEventArgs
    {
        public double Value { get; private set; }

        public DoubleValueEventArgs(double value)
        {
            Value = value;
        }
    }
}
