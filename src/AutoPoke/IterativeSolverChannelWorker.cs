/*
 * Hands out a channel's poke entities one at a time by rotating through day parts and days. The
 * constructor precomputes each day's spot probabilities, builds one IterativeSolverDayPartsWorker
 * per day, and pushes each worker onto the first of two stack sets under the day part where that
 * day's next term is cheapest. TakeNext pops a worker for the current day part from the set in
 * use, picks a spot, takes an entity and pushes the worker into the other set, so a worker served
 * in one round waits for the next round. Channel totals and per-day-part totals decide when the
 * day-part rotation moves on.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.AutoPoke
{
    public class IterativeSolverChannelWorker
    {
        /// <summary>
        /// Two sets of per-day-part stacks: workers are popped from the set in use and pushed into
        /// the other one.
        /// </summary>
        private Dictionary<DayPartDTO, Stack<IterativeSolverDayPartsWorker>> dayPartWorkersFirst = new Dictionary<DayPartDTO, Stack<IterativeSolverDayPartsWorker>>();
        private Dictionary<DayPartDTO, Stack<IterativeSolverDayPartsWorker>> dayPartWorkersSecond = new Dictionary<DayPartDTO, Stack<IterativeSolverDayPartsWorker>>();
        public PokeStats PokeStats = new PokeStats();
        private Random rand = new Random();

        private PokeConfiguration pokeConfiguration;

        /// <summary>
        /// 0 means dayPartWorkersFirst is in use and 1 means dayPartWorkersSecond; the value is
        /// flipped with 1 - value.
        /// </summary>
        private int currentWorkersStackInUse;
        /// <summary>
        /// Pops left in the set in use before the sets swap; GetNextStack decrements it on every
        /// call.
        /// </summary>
        private int numOfRemainingWorkers;
        /// <summary>
        /// Index into dayParts of the day part to serve next; only UpdateCounters advances it.
        /// </summary>
        private int dpCounter;
        private List<SpotDTO> spots = new List<SpotDTO>();
        private List<DayPartDTO> dayParts = new List<DayPartDTO>();
        private Dictionary<DayPartDTO, PokeStats> dayPartStats = new Dictionary<DayPartDTO, PokeStats>();
        /// <summary>
        /// Keyed by each of the Duration days from startDate; each inner dictionary holds that
        /// day's normalised spot weights.
        /// </summary>
        private Dictionary<DateOnly, Dictionary<SpotDTO, decimal>> spotProbabilities;
        protected ChannelDTO Channel { get; private set; }
        protected List<List<PokeTerm>> PokeTermsByDays { get; private set; }
        public IterativeSolverChannelWorker(ChannelDTO channel, List<PokeTerm> pokeTerms, PokeConfiguration pokeConfiguration)
        {
            Channel = channel;
            this.pokeConfiguration = pokeConfiguration;
            // Longest spots come first. This order decides which spot's window sits earliest in
            // GetSpotProbabilities and which key is the roulette's fallback.
            spots = pokeConfiguration.spotCoefs.OrderByDescending(s => s.Key.spotlength).Select(s => s.Key).ToList();
            spotProbabilities = GetSpotProbabilities();
            dayParts = pokeConfiguration.dayPartCoefs.Select(dp => dp.Key).ToList();
            foreach (DayPartDTO dp in dayParts)
            {
                dayPartStats[dp] = new PokeStats();
                dayPartWorkersFirst[dp]= new Stack<IterativeSolverDayPartsWorker>();
                dayPartWorkersSecond[dp]= new Stack<IterativeSolverDayPartsWorker>();
            }
            // Days are sorted latest first, so after pushing, the earliest day of each day part is
            // on top of its stack and is popped first.
            PokeTermsByDays = pokeTerms.GroupBy(pt => pt.dateOnly).OrderByDescending(g => g.Key).Select(g => g.ToList()).ToList();
            
            for(int i=0; i<PokeTermsByDays.Count(); i++)
            {
                if (PokeTermsByDays[i].Count() != 0)
                {
                    DateOnly date = PokeTermsByDays[i][0].dateOnly;
                    // Each term date must be one of the Duration days from startDate, because only
                    // those days have a key here.
                    Dictionary<SpotDTO, decimal> spotProbabilities = this.spotProbabilities[date];
                    IterativeSolverDayPartsWorker worker = new IterativeSolverDayPartsWorker(date, PokeTermsByDays[i], pokeConfiguration, dayParts, spotProbabilities);
                    DayPartDTO? bestDayPart = worker.bestCandidate;
                    // A day with no term in any selected day part has nothing to give.
                    if (bestDayPart is not null)
                        dayPartWorkersFirst[bestDayPart].Push(worker);
                }
            }
            // Counts the workers in the first set, which is the set in use at the start.
            numOfRemainingWorkers = dayPartWorkersFirst.SelectMany(kv => kv.Value).Count();
        }
        public PokeEntity? TakeNext()
        {
            // The day part comes from the rotation; if its stack is empty, any other day part that
            // still has a worker is served instead.
            DayPartDTO dayPart = GetNextDayPart();
            // Every call counts down one pop, including the retry after a null entity.
            var dpStackWorkers = GetNextStack();

            IterativeSolverDayPartsWorker worker;
            // use the worker for the current dayPart
            if (dpStackWorkers[dayPart].Count()>0)
            {
                worker = dpStackWorkers[dayPart].Pop();
            }
            else
            {
                // get another dayPart which has non-empty stack; an empty stack set means no day is left
                var nonEmptyStack = dpStackWorkers.FirstOrDefault(w => w.Value.Count() > 0);
                // FirstOrDefault on a dictionary yields a default pair with a null Value when no
                // stack has a worker.
                if (nonEmptyStack.Value == null)
                    return null;
                dayPart = nonEmptyStack.Key;
                worker = nonEmptyStack.Value.Pop();
            }

            SpotDTO spot = GetNextSpot(worker, dayPart);
            var entity = worker.TakeNext(dayPart, spot);
            // On a null entity the popped worker is not pushed back, so that day drops out and the
            // next day is asked.
            if (entity == null)
                return TakeNext();

            // Runs before UpdateWorkerStats, so the day-part check compares against totals that do
            // not yet include this entity.
            UpdateCounters(dayPart, entity);

            UpdateWorkerStats(dayPart, entity);
            // The worker goes to the other set under its refreshed bestCandidate, which may now be
            // a different day part.
            MoveToNextStack(worker);
            return entity;
        }

        private SpotDTO GetNextSpot(IterativeSolverDayPartsWorker worker, DayPartDTO dayPart)
        {
            var hasStrongSpotPref = worker.HasStrongSpotPreference(dayPart);
            if (hasStrongSpotPref.Item1)
            {
                return (SpotDTO)hasStrongSpotPref.Item2;
            }
            // With no strong preference the spot is drawn at random, weighted by the probabilities
            // for the worker's date.
            return GetNextRandomProportionSpot(worker.Date);
        }

        /// <summary>
        /// Roulette selection over the day's normalised probabilities. With 0.6 and 0.4, a draw of
        /// 0.7 picks the second spot. If the draw is above the total (rounding, or a day whose
        /// weights are all zero), the last key is used.
        /// </summary>
        private SpotDTO GetNextRandomProportionSpot(DateOnly date)
        {
            // NextDouble returns a value in [0, 1), matching weights that sum to 1.
            decimal rand_number = (decimal)rand.NextDouble();
            decimal cumSum = 0;
            foreach (var spot in spotProbabilities[date].Keys)
            {
                cumSum += spotProbabilities[date][spot];
                if (rand_number <= cumSum)
                {
                    return spot;
                }
            }
            return spotProbabilities[date].Keys.Last();
        }
        

        private DayPartDTO GetNextDayPart()
        {
            return dayParts[dpCounter];
        }

        /// <summary>
        /// Example: with three workers in the first set, three calls return the first set. The
        /// fourth call finds zero, loads the count of the second set, flips to it, decrements and
        /// returns it.
        /// </summary>
        private Dictionary<DayPartDTO, Stack<IterativeSolverDayPartsWorker>> GetNextStack()
        {
            if (numOfRemainingWorkers == 0)
            {
                // switch to second dayPartWorkers
                if (currentWorkersStackInUse==0)
                {
                    numOfRemainingWorkers = dayPartWorkersSecond.SelectMany(kv => kv.Value).Count();
                }else // switch to first dayPartWorkers
                {
                    numOfRemainingWorkers = dayPartWorkersFirst.SelectMany(kv => kv.Value).Count();
                }
                currentWorkersStackInUse = 1 - currentWorkersStackInUse;
            }
            numOfRemainingWorkers--;
            return currentWorkersStackInUse==0 ? dayPartWorkersFirst : dayPartWorkersSecond;
        }

        private void UpdateCounters(DayPartDTO dayPart, PokeEntity? pokeEntity)
        {
            // With day-part coefficients off, every worker serves only dayParts[0], and dpCounter
            // stays at 0.
            if(pokeConfiguration.UseDayPartCoefs
                && IsSatisfiedDayPartsConstraint(dayPart, pokeEntity))
            {
                // Wraps back to the first day part after the last one.
                dpCounter = (dpCounter + 1) % dayParts.Count();
            }
        }

        /// <summary>
        /// Asks whether this entity closes the day part's gap to its share of the channel total.
        /// Example with GRP: channel total 100, coef 0.3, day part at 25; the gap 100*0.3-25 = 5 is
        /// at most an entity grp of 6, so the rotation moves on. INS allows a gap of at most one
        /// insertion, and any other goal always moves on.
        /// </summary>
        private bool IsSatisfiedDayPartsConstraint(DayPartDTO dayPart, PokeEntity? pokeEntity)
        {
            decimal coef = pokeConfiguration.dayPartCoefs[dayPart];
            if(pokeConfiguration.DayPartCoefsGoals == PokeConfiguration.CoefsGoals.GRP)
            {
                decimal grp = dayPartStats[dayPart].Grp;
                return (PokeStats.Grp * coef - grp <= pokeEntity.grp);
            }
            else if (pokeConfiguration.DayPartCoefsGoals == PokeConfiguration.CoefsGoals.INS)
            {
                int ins = dayPartStats[dayPart].Ins;
                return (PokeStats.Ins * coef - ins <= 1);
            }
            else if (pokeConfiguration.DayPartCoefsGoals == PokeConfiguration.CoefsGoals.BUD)
            {
                decimal bud = dayPartStats[dayPart].Bud;
                return (PokeStats.Bud * coef - bud <= pokeEntity.price);
            }
            
            return true;
        }

        private void UpdateWorkerStats(DayPartDTO dayPart, PokeEntity entity)
        {
            // The channel total and the current day part's total both grow by the same entity.
            PokeStats += entity;
            dayPartStats[dayPart] += entity;
        }

        private void MoveToNextStack(IterativeSolverDayPartsWorker worker)
        {
            DayPartDTO bestDp = worker.bestCandidate;
            // A day with no term left in any day part is not pushed back, so it drops out for
            // good.
            if (bestDp is null)
                return;
            if(currentWorkersStackInUse == 0)
            {
                dayPartWorkersSecond[bestDp].Push(worker);
            }
            else
            {
                dayPartWorkersFirst[bestDp].Push(worker);
            }
        }

        /// <summary>
        /// Builds per-day spot probabilities. Each spot gets a window of days laid out along the
        /// campaign in spot order, overlapping neighbours by about coef*stdDev. Inside its window a
        /// spot's weight is a Gaussian bump centred on the window; a day in no window takes the
        /// spots at their plain shares.
        /// </summary>
        private Dictionary<DateOnly, Dictionary<SpotDTO, decimal>> GetSpotProbabilities()
        {
            int duration = pokeConfiguration.Duration;
            Dictionary<DateOnly, Dictionary<SpotDTO, decimal>> spotDict = 
                new Dictionary<DateOnly, Dictionary<SpotDTO, decimal>>();
            Dictionary<SpotDTO, int> spotBlockLength = new Dictionary<SpotDTO, int>();
            decimal stdMultiplier = 0.5m;
            // Example: 20 days and 2 spots give stdDev 20/2*0.5 = 5.
            decimal stdDev = ((decimal)1.0 * duration / spots.Count()) * stdMultiplier;
            Dictionary<SpotDTO, decimal> spotCoefs = new Dictionary<SpotDTO, decimal>();
            // Without spot coefficients every spot gets an equal share, such as 0.5 each for two
            // spots.
            foreach (SpotDTO spot in spots)
            {
                if (!pokeConfiguration.UseSpotCoefs)
                {
                    decimal spotCoef = (decimal)1.0 / (decimal)spots.Count();
                    spotCoefs[spot] = spotCoef;
                }
                else
                    spotCoefs[spot] = pokeConfiguration.spotCoefs[spot];
            }

            foreach (SpotDTO spot in spots)
            {
                // Example: share 0.5, 20 days and stdDev 5 give 1 + ceil(0.5*25) = 14 days.
                spotBlockLength[spot] = 1 + (int)Math.Ceiling(spotCoefs[spot] * ((decimal)duration + stdDev));
            }

            var optimalWindowsPerSpotId = new Dictionary<SpotDTO, int>();
            int startOfBlockIdx = 0;
            // Each window starts before the end of the previous block by currentSpotCoef*stdDev,
            // twice that for the last spot, and never before day 0. Continuing the example: the
            // first spot starts at max(0, floor(-1-2.5)) = 0, the block end moves to min(14, 19) =
            // 14, and the second (last) spot starts at floor(13-0.5*5*2) = 8.
            for(int i = 0; i < spots.Count(); i++)
            {
                int penalty = i == spots.Count() - 1 ? 2 : 1;
                SpotDTO spot = spots[i];
                // The smaller share of this spot and the previous one sets the overlap.
                decimal currentSpotCoef = i == 0 ? spotCoefs[spot] : Math.Min(spotCoefs[spot], spotCoefs[spots[i - 1]]);
                optimalWindowsPerSpotId[spot] = Math.Max( 0, (int) Math.Floor((startOfBlockIdx - 1) - currentSpotCoef * stdDev * penalty));
                
                // The running block end is capped at the last day index.
                startOfBlockIdx = Math.Min(startOfBlockIdx+spotBlockLength[spot], duration - 1);
            }
            for (int blk = 0; blk < duration; blk++)
            {
                DateOnly _date = pokeConfiguration.startDate.AddDays(blk);
                Dictionary<SpotDTO, decimal> spotDoubleCoefs = new Dictionary<SpotDTO, decimal>();
                decimal cumSum = 0;
                foreach (SpotDTO spot in spots)
                {
                    int optStart = optimalWindowsPerSpotId[spot];
                    int optEnd = optStart + spotBlockLength[spot];
                    // The sum is halved with integer division before conversion: a window from 0
                    // to 14 has mu 7, and so does one from 0 to 15.
                    double mu = (optStart + optEnd) / 2;
                    // Both ends are inclusive, so a window covers spotBlockLength+1 days; window
                    // days past the campaign's last day are never built.
                    if (blk >= optimalWindowsPerSpotId[spot] && blk <= optimalWindowsPerSpotId[spot] + spotBlockLength[spot])
                    {
                        // Middle spots use half the width, so their bump falls off faster.
                        decimal denominator = (spot == spots.First() || spot == spots.Last())?
                            spotCoefs[spot] * stdDev :
                            spotCoefs[spot] * (stdDev/2);
                        // Example: on day 10 the two spots of the running case give (11-7)/2.5 =
                        // 1.6 and (11-15)/2.5 = -1.6, so exp(-1.28) each, which normalises to 0.5
                        // each.
                        decimal val = (decimal) Math.Exp(-Math.Pow((blk + 1 - mu) / (double)denominator, 2) / 2);
                        spotDoubleCoefs[spot] = val;
                        cumSum += val;
                    }
                    
                }
                // A day that falls between the windows takes every spot at its plain share.
                if (spotDoubleCoefs.Count == 0)
                {
                    foreach (SpotDTO spot in spots)
                    {
                        spotDoubleCoefs[spot] = spotCoefs[spot];
                        cumSum += spotCoefs[spot];
                    }
                }

                // This guard prevents a division by zero when every weight of the day is zero.
                cumSum = cumSum == 0 ? (decimal)0.1 : cumSum;
                if (cumSum > 0)
                {
                    foreach (var spot in spotDoubleCoefs.Keys.ToList())
                    {
                        spotDoubleCoefs[spot] = spotDoubleCoefs[spot] / cumSum;
                    }
                }
                // Only spots with a weight on this day get a key, so the roulette for this day
                // draws only among them.
                spotDict[_date] = spotDoubleCoefs;

            }
            return spotDict;
        }


    }
}
