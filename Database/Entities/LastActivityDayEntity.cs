/*
 * Last activity date per channel. Equality and hashing use only chrdsid, so a set keeps one entry
 * per channel whatever the date.
 */
namespace Database.Entities
{
    public class LastActivityDayEntity
    {
        public int chrdsid { get; set; }
        public DateTime date { get; set; }
        public string chname { get; set; } = "";   // display only, not a column
        public override bool Equals(object? obj) => obj is LastActivityDayEntity o && o.chrdsid == chrdsid;
        public override int GetHashCode() => chrdsid.GetHashCode();
    }
}
