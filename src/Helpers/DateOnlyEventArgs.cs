/*
 * Carries a single DateOnly for an event; only the constructor sets it.
 */
using System;

namespace CampaignEditor.Helpers
{
    public class DateOnlyEventArgs
    {
        public DateOnly Date { get; private set; }

        public DateOnlyEventArgs(DateOnly date)
        {
            this.Date = date;
        }
    }
}
