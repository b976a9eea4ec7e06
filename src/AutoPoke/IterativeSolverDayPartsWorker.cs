/*
 * Serves one channel's terms for one day, ordered cheapest cpspp first within each day part, and
 * keeps running totals so that spot choices can follow the day's ideal spot shares. The channel
 * worker reads bestCandidate, the day part whose next term is cheapest, to decide which stack this
 * worker sits on. It then calls HasStrongSpotPreference and TakeNext with the chosen day part.
 * TakeNext consumes a term, adds its entity to the insertion, GRP and budget totals and to the
 * per-spot stats, recomputes every spot's current share and refreshes bestCandidate.
 * HasStrongSpotPreference compares those shares with the ideal ones and uses PeekNext to test a
 * spot before it is taken.
 */
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.AutoPoke
{
    public class IterativeSolverDayPartsWorker
    {
        private PokeConfiguration pokeConfiguration;

        /// <summary>
        /// Index of the next untaken term in each day part's list.
        /// </summary>
        private Dictionary<DayPartDTO, int> DayPartCounters = new Dictionary<DayPartDTO, int>();
        private List<DayPartDTO> dayParts = new List<DayPartDTO>();
        /// <summary>
        /// Ideal shares for this date as given by the channel worker; current shares start at 0 and
        /// are recomputed after each take.
        /// </summary>
        private Dictionary<SpotDTO, decimal> idealSpotProbabilities;
        private Dictionary<SpotDTO, decimal> currentSpotProbabilities;
        private Dictionary<SpotDTO, PokeStats> spotStats;
        private bool useDayPartProportions;
        public DateOnly Date { get; private set; }
        protected Dictionary<DayPartDTO, List<PokeTerm>> PokeTermsByDayParts { get; private set; }
        public DayPartDTO? bestCandidate { get; private set; }

        public int Insertations { get; set; }
        public decimal GRP { get; set; }
        public decimal Budget { get; set; }
        public IterativeSolverDayPartsWorker(DateOnly date, 
                List<PokeTerm> ChannelDayPokeTerms, PokeConfiguration pokeConfiguration, List<DayPartDTO> dayParts,
                Dictionary<SpotDTO, decimal> spotProbabilities)
        {
            Date = date;
            PokeTermsByDayParts = new Dictionary<DayPartDTO, List<PokeTerm>>();

            this.pokeConfiguration = pokeConfiguration;
            useDayPartProportions = pokeConfiguration.UseDayPartCoefs;
            this.dayParts.AddRange(dayParts);
            if (!useDayPartProportions)
            {
                // Without day-part coefficients, all of the day's terms go under dayParts[0],
                // which is then the only key in PokeTermsByDayParts and DayPartCounters.
                PokeTermsByDayParts[dayParts[0]] = ChannelDayPokeTerms.OrderBy(pt => pt.cpspp).ToList();
                DayPartCounters[dayParts[0]] = 0;
            }
            else
            {
                foreach (var dayPart in this.dayParts)
                {
                    // Terms whose dpid matches none of the day parts are left out.
                    PokeTermsByDayParts[dayPart] = ChannelDayPokeTerms.Where(pt => pt.dpid == dayPart.dpid).OrderBy(pt => pt.cpspp).ToList();
                    DayPartCounters[dayPart] = 0;
                }
            }
            idealSpotProbabilities = spotProbabilities;
            currentSpotProbabilities = new Dictionary<SpotDTO, decimal>();
            spotStats = new Dictionary<SpotDTO, PokeStats>();
            foreach (var spot in idealSpotProbabilities.Keys)
            {
                currentSpotProbabilities[spot] = (decimal) 0;
                spotStats[spot] = new PokeStats();
            }
            SetBestCandidate();
        }

        public PokeEntity? TakeNext(DayPartDTO dayPart, SpotDTO spot)
        {
            int nextIdx = DayPartCounters[dayPart];
            if (nextIdx < PokeTermsByDayParts[dayPart].Count())
            {
                // The spot's first code selects the entity; when it is null, the counter stays
                // where it was.
                var pokeEntity = PokeTermsByDayParts[dayPart][nextIdx].GetEntityBySpotcode(spot.spotcode[0]);
                if (pokeEntity == null)
                    return null;
                UpdateWorkerStats(pokeEntity, spot);
                UpdateCounters(dayPart);

                // Taking a term can change which day part has the cheapest next term.
                SetBestCandidate();

                return pokeEntity;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as TakeNext, but through PeekNextEntityBySpotcode, without advancing the
        /// counter or touching any totals.
        /// </summary>
        public PokeEntity? PeekNext(DayPartDTO dayPart, SpotDTO spot)
        {
            int nextIdx = DayPartCounters[dayPart];
            if (nextIdx < PokeTermsByDayParts[dayPart].Count())
            {
                var pokeEntity = PokeTermsByDayParts[dayPart][nextIdx].PeekNextEntityBySpotcode(spot.spotcode[0]);
                if (pokeEntity == null)
                    return null;
                return pokeEntity;
            }
            return null;

        }
    
        /// <summary>
        /// Ties keep the earlier day part in dayParts order, because the comparison is strict.
        /// </summary>
        private void SetBestCandidate()
        {
            if(!useDayPartProportions)
            {
                bestCandidate = dayParts[0];
                return;
            }
            DayPartDTO? bestDayPart = null;
            int bestCPSPP = -1;
            foreach(DayPartDTO dayPart in dayParts) 
            {
                
                int cpspp = -1;
                // A day part whose list is used up throws on the index and is skipped; when every
                // list is used up, bestCandidate becomes null.
                try
                {
                    cpspp = PokeTermsByDayParts[dayPart][DayPartCounters[dayPart]].cpspp;
                }catch
                {
                    continue;
                }
                if (bestCPSPP == -1 || cpspp < bestCPSPP)
                {
                    bestCPSPP = cpspp;
                    bestDayPart = dayPart;
                }
            }
            bestCandidate = bestDayPart;
        }

        private void UpdateCounters(DayPartDTO dayPart)
        {
             DayPartCounters[dayPart]++;
        }

        private void UpdateWorkerStats(PokeEntity entity, SpotDTO spot)
        {
            Insertations += 1;
            GRP += entity.grp;
            Budget += entity.price;

            // The totals above and spotStats already include this entity. The totals grew for
            // every spot, so each spot's share is taken anew, not only the one just added.
            spotStats[spot] += entity;
            // Each share is this spot's part of the day's total for the SpotCoefsGoals measure; if
            // that goal is none of the three, the shares stay at 0.
            foreach (var s in spotStats.Keys)
            {
                if (pokeConfiguration.SpotCoefsGoals == PokeConfiguration.CoefsGoals.GRP)
                {
                    decimal currentDayPartSpotIns =
                        (spotStats[s].Grp / GRP);
                    currentSpotProbabilities[s] = currentDayPartSpotIns;
                }
                else if (pokeConfiguration.SpotCoefsGoals == PokeConfiguration.CoefsGoals.INS)
                {
                    decimal currentDayPartSpotIns = (decimal)spotStats[s].Ins / Insertations;
                    currentSpotProbabilities[s] = currentDayPartSpotIns;
                }
                else if (pokeConfiguration.SpotCoefsGoals == PokeConfiguration.CoefsGoals.BUD)
                {
                    decimal currentDayPartSpotIns =
                        (spotStats[s].Bud / Budget);
                    currentSpotProbabilities[s] = currentDayPartSpotIns;
                }
            }
        }

        public Tuple<bool, SpotDTO?> HasStrongSpotPreference(DayPartDTO dayPart)
        {
            // A day with a single spot always prefers it.
            if(spotStats.Count == 1)
            {
                return Tuple.Create(true,  spotStats.Keys.First()??null);
            }
            SpotDTO? spot = GetMostUnderpriviledgedSpot(dayPart);
            if(spot is null)
            {
                return Tuple.Create(false, spot);
            }
            return Tuple.Create(true, spot);
        }
        /// <summary>
        /// Picks the spot with the largest positive gap between ideal and current share; when no
        /// gap is positive, the first key stays chosen. The spot is returned only if taking its
        /// next entity keeps it at or under its ideal share.
        /// </summary>
        private SpotDTO? GetMostUnderpriviledgedSpot(DayPartDTO dayPart)
        {
            decimal mostUnderpriviledgedQuotient = decimal.Zero;
            SpotDTO mostUnderpriviledgedSpot = currentSpotProbabilities.Keys.First();
            foreach (var spot in currentSpotProbabilities.Keys)
            {
                decimal quotient = idealSpotProbabilities[spot] - currentSpotProbabilities[spot];
                if (quotient > mostUnderpriviledgedQuotient)
                {
                    mostUnderpriviledgedQuotient = quotient;
                    mostUnderpriviledgedSpot = spot;
                }
            }
            if (IsStillUnderpriviledgedAfterAdding(dayPart, mostUnderpriviledgedSpot))
                return mostUnderpriviledgedSpot;
            return null;
        }
        /// <summary>
        /// Example with INS: ideal 0.6 and a spot holding 2 of 4 insertions give (2+1)/(4+1) = 0.6,
        /// which is not above 0.6, so the result is true. With no next entity for the spot the
        /// result is false, and the caller falls back to a random spot.
        /// </summary>
        private bool IsStillUnderpriviledgedAfterAdding(DayPartDTO dayPart, SpotDTO spot)
        {
            var nextEntity = PeekNext(dayPart, spot);
            if (nextEntity is null)
                return false;
            if (pokeConfiguration.SpotCoefsGoals == PokeConfiguration.CoefsGoals.GRP)
            {
                // Adds the peeked entity's grp to both the spot's total and the day's total before
                // comparing with the ideal share.
                decimal currentDayPartSpotIns =
                    ((spotStats[spot].Grp + nextEntity.grp) / (GRP + nextEntity.grp));
                if(idealSpotProbabilities[spot]>= currentDayPartSpotIns)
                    return true;
                return false;
            }
            else if (pokeConfiguration.SpotCoefsGoals == PokeConfiguration.CoefsGoals.INS)
            {
                decimal currentDayPartSpotIns = (decimal)(spotStats[spot].Ins + 1) / (Insertations + 1);
                if (idealSpotProbabilities[spot] >= currentDayPartSpotIns)
                    return true;
                return false;
            }
            else if (pokeConfiguration.SpotCoefsGoals == PokeConfiguration.CoefsGoals.BUD)
            {
                decimal currentDayPartSpotIns =
                    ((spotStats[spot].Bud + nextEntity.price) / (Budget + nextEntity.price));
                if (idealSpotProbabilities[spot] >= currentDayPartSpotIns)
                    return true;
                return false;
            }
            return false;
        }
    }
}
