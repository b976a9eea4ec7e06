/*
 * Holds the GRP and price of one spotcode option stored in a PokeTerm's dictionary; both values
 * are fixed once the entity is constructed.
 */
namespace CampaignEditor.AutoPoke
{
    public class PokeEntity
    {
        public PokeEntity(decimal grp, decimal price, PokeTerm termParent)
        {
            this.grp = grp;
            this.price = price;
            this.termParent = termParent;
        }

        public decimal grp { get; private set; }
        public decimal price { get; private set; }
        public PokeTerm termParent { get; private set; }
    }
}
