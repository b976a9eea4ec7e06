/*
 * Client-specific day part with a name, a days string defaulting to "1234567" and a tv flag.
 * ToString shows the trimmed name, or an empty string when name is null.
 */
namespace Database.DTOs.DayPartDTO
{
    public class DayPartDTO
    {
        public DayPartDTO() { }
        public DayPartDTO(int dpid, int clid, string name, string days, bool tv) { this.dpid = dpid; this.clid = clid; this.name = name; this.days = days; this.tv = tv; }
        public int dpid { get; set; }
        public int clid { get; set; }
        public string name { get; set; } = "";
        public string days { get; set; } = "1234567";
        public bool tv { get; set; }
        public override string ToString() => name?.Trim() ?? "";
    }
}
