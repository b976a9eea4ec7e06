/*
 * Holds the settings read by the auto-poke code: a date range, a minimum AMR, a spot cap, whether
 * terms with spots are ignored, two strictness levels, per-goal constraint switches and values,
 * and coefficient maps for channel, spot and day part, each with its own on flag and goal.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using System;
using System.Collections.Generic;

namespace CampaignEditor.AutoPoke
{
    public class PokeConfiguration
    {
        #region Constants
        public enum CoefsGoals
        {
            GRP,
            INS,
            BUD
        }
        #endregion
        public DateOnly startDate;
        public DateOnly endDate;
        public decimal minAmr = 0.0M;
        public int maxSpots = 1;
        public bool ignoreTermsWithSpots = true;
        public int proportionStrictness = 5;
        public int programDiversification = 5;
        /// <summary>
        /// Each goal maps to a pair in which Item1 switches the constraint on and Item2 holds its
        /// value; all three goals start off, with a value of zero.
        /// </summary>
        public Dictionary<CoefsGoals, Tuple<bool, int>> ConstraintValues = new Dictionary<CoefsGoals, Tuple<bool, int>>()
        {
            { CoefsGoals.GRP,  Tuple.Create(false, 0) },
            { CoefsGoals.INS,  Tuple.Create(false, 0) },
            { CoefsGoals.BUD,  Tuple.Create(false, 0) },
        };

        public Dictionary<ChannelDTO, decimal> channelCoefs;
        public Dictionary<SpotDTO, decimal> spotCoefs;
        public Dictionary<DayPartDTO, decimal> dayPartCoefs;

        public Tuple<bool, CoefsGoals> ChannelCoefs { get; set; } = Tuple.Create(false, CoefsGoals.GRP);
        public Tuple<bool, CoefsGoals> SpotCoefs { get; set; } = Tuple.Create(false, CoefsGoals.GRP);
        public Tuple<bool, CoefsGoals> DayPartCoefs { get; set; } = Tuple.Create(false, CoefsGoals.GRP);

        public bool UseConstraint(CoefsGoals goals)
        {
            // A goal missing from the dictionary reads as not used, and GetConstraintValue returns
            // zero for it, so a partial dictionary does not throw here.
            return ConstraintValues.ContainsKey(goals) && ConstraintValues[goals].Item1;
        }

        public int GetConstraintValue(CoefsGoals goals)
        {
            return ConstraintValues.ContainsKey(goals) ? ConstraintValues[goals].Item2 : 0;
        }

        public bool UseChannelCoefs => ChannelCoefs.Item1;
        public CoefsGoals ChannelCoefsGoals => ChannelCoefs.Item2;

        public bool UseSpotCoefs => SpotCoefs.Item1;
        public CoefsGoals SpotCoefsGoals => SpotCoefs.Item2;

        public bool UseDayPartCoefs => DayPartCoefs.Item1;
        public CoefsGoals DayPartCoefsGoals => DayPartCoefs.Item2;

        /// <summary>
        /// Counts days inclusively, e.g. a start and end on the same day give 1, and the 1st to the
        /// 7th gives 7. An end before the start gives zero or a negative count.
        /// </summary>
        public int Duration => endDate.DayNumber - startDate.DayNumber + 1;
        public bool insByDay;
    }
}
