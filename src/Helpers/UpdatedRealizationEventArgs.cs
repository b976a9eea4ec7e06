/*
 * EventArgs subclass identifying an updated realization by a date, a spot and the Chrdsid value,
 * all set once in the constructor.
 */
using Database.DTOs.SpotDTO;
using System;

namespace CampaignEditor.Helpers
{
    public class UpdatedRealizationEventArgs : EventArgs
    {
        public DateOnly Date { get; private set; }
        public SpotDTO Spot { get; private set; }
        public int Chrdsid { get; private set; }

        public UpdatedRealizationEventArgs(DateOnly date, SpotDTO spot, int chrdsid)
        {
           Date = date;
            Spot = spot;
            Chrdsid = chrdsid;
        }
    }
}
