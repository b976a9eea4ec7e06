using Database.DTOs.SpotDTO;
using Database.Entities;

namespace CampaignEditor
{
    /// <summary>
    /// Prices a media plan's spots. A plan's PricePerSecond is the cost of one second per rating
    /// point of the primary target (999 marks a plan that is not for sale), and Amrp1 is that
    /// target's rating, so one airing costs Amrp1 × PricePerSecond × spot length, times the
    /// channel coefficients A and B.
    /// </summary>
    public class MediaPlanConverter
    {
        public decimal CalculateTermSpotPrice(MediaPlan mediaPlan, MediaPlanTerm term, SpotDTO spot)
        {
            return mediaPlan.Amrp1 * mediaPlan.PricePerSecond * spot.spotlength * mediaPlan.CoefA * mediaPlan.CoefB;
        }

        /// <summary>
        /// The spots placed in a term: every character of its spot code other than whitespace and
        /// the separators '/', ',', ';' and '$' is one airing of the spot with that (first) letter.
        /// </summary>
        public static IEnumerable<char> GetTermSpotcodes(MediaPlanTerm? term)
        {
            if (term == null || string.IsNullOrWhiteSpace(term.Spotcode))
                return Enumerable.Empty<char>();

            return term.Spotcode.Where(c => !char.IsWhiteSpace(c) && c is not '/' and not ',' and not ';' and not '$');
        }

        /// <summary>
        /// Recalculates a plan's airings and net budget from the spots placed in its terms. A code
        /// that names no spot of the campaign still counts as an airing but adds no price.
        /// </summary>
        public void ComputeExtraProperties(MediaPlanTuple tuple, IEnumerable<SpotDTO> spots)
        {
            var spotsByCode = new Dictionary<char, SpotDTO>();
            foreach (var spot in spots)
                if (spot.spotcode.Trim().Length > 0)
                    spotsByCode[spot.spotcode.Trim()[0]] = spot;

            int insertations = 0;
            decimal price = 0;
            foreach (var term in tuple.Terms)
            {
                foreach (var code in GetTermSpotcodes(term))
                {
                    insertations++;
                    if (spotsByCode.TryGetValue(code, out var spot))
                        price += CalculateTermSpotPrice(tuple.MediaPlan, term!, spot);
                }
            }

            tuple.MediaPlan.Insertations = insertations;
            tuple.MediaPlan.Price = price;
        }
    }
}
