/*
 * Declares a solver class that has only an empty constructor.
 */
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;

namespace CampaignEditor.AutoPoke
{
    public class PokeSolver
    {
        public PokeSolver()
        {

        }
    }
}
