/*
 * Time span of a day part; PrintSpan trims both ends, so "06:00 " and "09:00" print as
 * "06:00-09:00".
 */
namespace Database.DTOs.DPTimeDTO
{
    public class DPTimeDTO
    {
        public int dpid { get; set; }
        public string stime { get; set; } = "";   // "HH:mm", fixed width
        public string etime { get; set; } = "";
        public string PrintSpan() => $"{stime.Trim()}-{etime.Trim()}";
    }
}
