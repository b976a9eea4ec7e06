using Database.DTOs.ChannelDTO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CampaignEditor.AutoPoke
{
    /// <summary>
    /// Class used For solving aplantion without MPS and transportation problem.
    /// Algorithm try, at each iteration add advertising to compliance with its proportion by channels.
    /// </summary>
    public class IterativePokeSolver
    {
        private PokeConfiguration pokeConfiguration;
        private List<PokeTerm> pokeTerms;
        private readonly List<ChannelDTO> channels = new();//array of channel
        private readonly List<IterativeSolverChannelWorker> workers = new(); 
        
        //statistics
        private int ins;
        private decimal grp;
        private decimal bud;

        public IterativePokeSolver(List<PokeTerm> pokeTerms, PokeConfiguration pokeConfiguration)
        {
            this.pokeTerms = pokeTerms;
            this.pokeConfiguration = pokeConfiguration;
        }
        #region Methods

        /// <summary>
        /// Searches for a working solution.
        /// </summary>
        /// <returns>IEnumerable of appropriate PokeTerms</returns>
        public IEnumerable<PokeTerm> Solve()
        {
            // A set, so a term taken twice is kept only once in the result while the statistics
            // count it every time.
            HashSet<PokeTerm> solution = new HashSet<PokeTerm>();

            channels.AddRange(pokeConfiguration.channelCoefs.Keys);

            //prepare channels
            foreach(var channel in channels)
            {
                //take only relevant poketerms that can satisfy this channel, for instance:
                //if 'channel' is HRT1, then take only HRT1 terms
                var relevantPokeTerms = pokeTerms.Where(pt => pt.chid == channel.chid).ToList();
                // Each worker gets only the terms of its own channel.
                workers.Add(new IterativeSolverChannelWorker(channel, relevantPokeTerms, pokeConfiguration));
            }

            int channelIndex = 0;//index for current channel
            // Stays true only if the loop ends because the targets are met.
            bool found = true;

            while (!IsSatisfiedConstraints()) //until program meet all contraints
            {
                var worker = workers[channelIndex];
                var delta = worker.TakeNext(); //poke for current channel
                if (delta == null)
                {
                    // Any channel running out of terms stops the whole search, even if other
                    // channels still have terms.
                    found = false;
                    break;
                }

                solution.Add(delta.termParent);
                // The statistics count every delta, including ones whose term is already in the
                // solution set.
                ins++;                          //take next ad for a channel
                bud += delta.price;
                grp += delta.grp;

                //if we don't fit channel poroportion, we don't increase index and we try this channel once more to align it with proportions (it can be implement like loop but decided just simple if condition)
                if(IsSatisfiedChannelProportions(worker,delta,channelIndex))
                {
                    // The index moves on only when the channel is within its share; otherwise the
                    // same channel is asked again next time round.
                    channelIndex = (channelIndex + 1) % channels.Count;
                }
            }

            if (found)
            {
                var messageResult = MessageBox.Show($"Solution found!\nGRP: {(int)grp}\nINS: {ins}\nBUDGET: {(int)bud}", "Information", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                // Cancel returns null, so callers must handle a null result.
                return messageResult == MessageBoxResult.OK ? solution : null;
            }

            var messageResult2 = MessageBox.Show($"No optimal solution found! \nGRP: {(int)grp}\nINS: {ins}\nBUDGET: {(int)bud} ", "Information", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // A partial solution is still returned on OK.
            return messageResult2 == MessageBoxResult.OK ? solution : null;
        }

        

        /// <summary>
        /// Check if current statistics have reached the limits.
        /// </summary>
        /// <returns>True if solution is found</returns>
        private bool IsSatisfiedConstraints()
        {
            // With no constraint enabled this stays true and Solve returns an empty solution at
            // once.
            bool satisfied = true;
            if (pokeConfiguration.UseConstraint(PokeConfiguration.CoefsGoals.GRP))
            {
                satisfied = grp >= pokeConfiguration.GetConstraintValue(PokeConfiguration.CoefsGoals.GRP);
            }

            if (pokeConfiguration.UseConstraint(PokeConfiguration.CoefsGoals.INS))
            {
                satisfied = satisfied && ins >= pokeConfiguration.GetConstraintValue(PokeConfiguration.CoefsGoals.INS);
            }
            if (pokeConfiguration.UseConstraint(PokeConfiguration.CoefsGoals.BUD))
            {
                satisfied = satisfied && bud >= pokeConfiguration.GetConstraintValue(PokeConfiguration.CoefsGoals.BUD);
            }
            return satisfied;
        }

        /// <summary>
        /// Check if there is currently satisfied constraints for channel percentage
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="delta">Delta for which we check</param>
        /// <param name="channelIndex"></param>
        /// <returns>True if we may continue, false if we shouldn't</returns>
        private bool IsSatisfiedChannelProportions(IterativeSolverChannelWorker worker, PokeEntity delta, int channelIndex)
        {
            // Without channel coefficients the solver simply cycles round the channels.
            if (!pokeConfiguration.UseChannelCoefs)
            {
                return true;
            }
            ChannelDTO channel = channels[channelIndex];
            var proportion = pokeConfiguration.channelCoefs[channel];


            switch (pokeConfiguration.ChannelCoefsGoals)//we should check expectations over grp
            {
                case PokeConfiguration.CoefsGoals.GRP:
                    // The channel may stay behind its share by at most the size of this delta.
                    // Example: total GRP 100, share 0.3, channel has 20, delta 5: 30 - 20 = 10 >
                    // 5, so the channel takes again.
                    return !(grp * proportion - worker.PokeStats.Grp > delta.grp);

                case PokeConfiguration.CoefsGoals.INS:
                    // For spots the allowed lag is one insertion. Example: ins 10, share 0.4,
                    // channel has 2: 4 - 2 = 2 > 1, so the channel takes again.
                    return !((ins * proportion) - worker.PokeStats.Ins > 1);

                case PokeConfiguration.CoefsGoals.BUD:
                    return !(bud * proportion - worker.PokeStats.Bud > delta.price);
            }
            return true;
        }
        #endregion
    }
}
