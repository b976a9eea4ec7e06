/*
 * One version of a campaign with its approval and send flags; recalculateSeasonality starts true.
 */
namespace Database.DTOs.CmpVersionsDTO
{
    public class CmpVersionsDTO
    {
        public int cmpid { get; set; } public int version { get; set; }
        public bool isApproved { get; set; } public bool isSent { get; set; }
        public string notes { get; set; } = ""; public bool recalculateSeasonality { get; set; } = true;
    }
}
