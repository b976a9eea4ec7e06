/*
 * Campaign spot with its code, name, length and ignore flag. The parameterless constructor keeps
 * the empty-string defaults, so ToString on a fresh instance yields ": ".
 */
namespace Database.DTOs.SpotDTO
{
    public class SpotDTO
    {
        public SpotDTO() { }
        public SpotDTO(int cmpid, string spotcode, string spotname, int spotlength, bool ignore) { this.cmpid = cmpid; this.spotcode = spotcode; this.spotname = spotname; this.spotlength = spotlength; this.ignore = ignore; }
        public int cmpid { get; set; }
        public string spotcode { get; set; } = "";
        public string spotname { get; set; } = "";
        public int spotlength { get; set; }
        public bool ignore { get; set; }
        public override string ToString() => $"{spotcode.Trim()}: {spotname.Trim()}"; // AutoPoke's check lists show spots by code and name
    }
}
