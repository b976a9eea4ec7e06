using System;
using System.Collections.Generic;

namespace CampaignEditor.AutoPoke
{
    /// <summary>
    /// Carries the terms the solver took; each PokeTerm holds its chosen spotcodes.
    /// </summary>
    public class PokeTermsAcquiredEventArgs : EventArgs
    {
        public IEnumerable<PokeTerm> PokeTerms { get; }

        public PokeTermsAcquiredEventArgs(IEnumerable<PokeTerm> pokeTerms)
        {
            PokeTerms = pokeTerms;
        }
    }
}
