using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.Entities
{
    using Database.DTOs.DayPartDTO;
    public class MediaPlanTuple
    {
        public MediaPlanTuple(MediaPlan mediaPlan, MediaPlanTerm?[] terms) { MediaPlan = mediaPlan; Terms = terms; }
        public MediaPlan MediaPlan { get; set; }
        public MediaPlanTerm?[] Terms { get; set; }
    }
}
