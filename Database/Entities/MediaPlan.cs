/*
 * Media plan line of one campaign version on one channel, holding its rating values, price
 * figures, insertion count and day part. CoefA and CoefB start at 1, so a plan given no
 * coefficients keeps its prices unchanged when they are applied.
 */
namespace Database.Entities
{
    using Database.DTOs.DayPartDTO;
    public class MediaPlan
    {
        public int xmpid { get; set; } public int cmpid { get; set; } public int version { get; set; } public int chid { get; set; }
        public string Name { get; set; } = ""; public string Position { get; set; } = ""; public string? Blocktime { get; set; }
        public decimal Amrp1 { get; set; } public decimal Amrp2 { get; set; } public decimal Amrp3 { get; set; } public decimal Amrpsale { get; set; }
        public decimal Affinity { get; set; } public decimal Price { get; set; } public decimal PricePerSecond { get; set; }
        public int Insertations { get; set; } public int AmrConfidence { get; set; }
        // The channel coefficients A and B (ChannelCoefEdit) multiply the plan's spot prices.
        public decimal CoefA { get; set; } = 1; public decimal CoefB { get; set; } = 1;
        public DayPartDTO? DayPart { get; set; }
    }
}
