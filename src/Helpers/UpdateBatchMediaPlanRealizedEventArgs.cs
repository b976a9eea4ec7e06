/*
 * Event data carrying a batch of realized media plan entries, plus two flags telling a handler
 * whether to recalculate coefficients and prices. Both flags default to false, and outside code
 * cannot change any value after construction.
 */
using System.Collections.Generic;
using Database.Entities;

namespace CampaignEditor.Helpers
{
    public class UpdateBatchMediaPlanRealizedEventArgs
    {
        public IEnumerable<MediaPlanRealized> MediaPlanRealizations { get; private set; }
        public bool RecalculateCoefs { get; private set; }
        public bool RecalculatePrice { get; private set; }

        public UpdateBatchMediaPlanRealizedEventArgs(IEnumerable<MediaPlanRealized> mediaPlanRealizations, bool recalculateCoefs = false, bool recalculatePrice = false) 
        {
            MediaPlanRealizations = mediaPlanRealizations;
            RecalculateCoefs = recalculateCoefs;
            RecalculatePrice = recalculatePrice;
        }
    }
}
