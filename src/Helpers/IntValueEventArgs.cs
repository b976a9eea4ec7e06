/*
 * Carries one integer value for event handlers; only the constructor sets it.
 */
using System;

namespace CampaignEditor.Helpers
{
    public class IntValueEventArgs : EventArgs
    {
        public int Value { get; private set; }

        public IntValueEventArgs(int value)
        {
            Value = value;
        }
    }
}
