/*
 * Row of realized data: a date, start time, name and spot code on a channel, with its rating
 * values and price. chid is nullable, so a row may carry no channel.
 */
namespace Database.Entities
{
    // chid holds the channel's chrdsid; status is the validation status (ValidationLegend 1-6).
    public class MediaPlanRealized
    {
        public int id { get; set; } public int? chid { get; set; }
        public DateOnly date { get; set; } public string? name { get; set; } public string? stime { get; set; } public string? spotcode { get; set; }
        public int status { get; set; }
        public decimal amrp1 { get; set; } public decimal amrp2 { get; set; } public decimal amrp3 { get; set; } public decimal amrpsale { get; set; } public decimal price { get; set; }
    }
}
