/*
 * Carries a single DateOnly for an event; only the constructor sets it.
 */
using System;

namespace CampaignEditor.Helpers
{
    public class CheckDateEventArgs
    {
        public DateOnly date { get; private set; }
        public CheckDateEventArgs(DateOnly date)
        {
            this.date = date;
        }
    }
}
