/*
 * Channel row with id, name, active flag and chrdsid, the second key ChannelRepository can look a
 * channel up by. The three-value constructor leaves chrdsid at 0.
 */
namespace Database.DTOs.ChannelDTO
{
    public class ChannelDTO
    {
        public ChannelDTO() { }
        public ChannelDTO(int chid, string chname, bool active) { this.chid = chid; this.chname = chname; this.active = active; }
        public int chid { get; set; }
        public string chname { get; set; } = "";
        public bool active { get; set; }
        public int chrdsid { get; set; }
        public override string ToString() => chname.Trim(); // AutoPoke's check lists show channels by name
    }
}
