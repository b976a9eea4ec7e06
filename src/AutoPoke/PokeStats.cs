/*
 * Accumulates an insertion count and GRP and budget totals.
 */
namespace CampaignEditor.AutoPoke
{
    public class PokeStats
    {
        public int Ins { get; set; }
        public decimal Grp { get; set; }
        public decimal Bud { get; set; }
        public PokeStats() { 
            this.Ins = 0;
            this.Grp = 0;
            this.Bud = 0;
        }
        public PokeStats(int ins, decimal grp, decimal bud)
        {
            this.Ins = ins;
            this.Grp = grp;
            this.Bud = bud;
        }

        /// <summary>
        /// Mutates and returns the left operand: s = s + e adds one insertion plus the entity's GRP
        /// and price to s itself, so every other reference to s sees the change.
        /// </summary>
        public static PokeStats operator + (PokeStats pokeStats, PokeEntity pokeEntity)
        {
            pokeStats.Ins += 1;
            pokeStats.Grp += pokeEntity.grp;
            pokeStats.Bud += pokeEntity.price;
            return pokeStats;
        }
    }
}
