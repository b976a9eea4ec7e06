/*
 * Pairs a plan line with its terms array, whose slots may be null.
 */
namespace Database.Entities
{
    public class MediaPlanTuple
    {
        public MediaPlanTuple(MediaPlan mediaPlan, MediaPlanTerm?[] terms) { MediaPlan = mediaPlan; Terms = terms; }
        public MediaPlan MediaPlan { get; set; }
        public MediaPlanTerm?[] Terms { get; set; }
    }
}
