/*
 * EventArgs subclass carrying a sequence of reach DTOs, fixed at construction.
 */
using Database.DTOs.ReachDTO;
using System;
using System.Collections.Generic;

namespace CampaignEditor.Helpers
{
    public class UpdateReachEventArgs : EventArgs
    {
        public IEnumerable<ReachDTO> Reaches { get; }

        public UpdateReachEventArgs(IEnumerable<ReachDTO> reaches)
        {
            Reaches = reaches;
        }
    }
}
