/*
 * Campaign row passed between the campaign table and callers. UpdateCampaignDTO copies every field
 * of an existing CampaignDTO so an edited copy can go to the update query.
 */
namespace Database.DTOs.CampaignDTO
{
    public class CampaignDTO
    {
        public int cmpid { get; set; }
        public int clid { get; set; }
        public string cmpname { get; set; } = "";
        public string cmpsdate { get; set; } = "";   // yyyyMMdd
        public string cmpedate { get; set; } = "";   // yyyyMMdd
        public bool tv { get; set; }
        public bool active { get; set; }
        public bool cancelled { get; set; }
        public bool hasSpecialPermissions { get; set; } // not a column; set by ClientsWorkspace
    }
    public class UpdateCampaignDTO : CampaignDTO
    {
        public UpdateCampaignDTO(CampaignDTO c)
        {
            // This is a field-by-field copy, so a property added to CampaignDTO must also be added
            // here, or the update will carry its default.
            cmpid = c.cmpid; clid = c.clid; cmpname = c.cmpname; cmpsdate = c.cmpsdate; cmpedate = c.cmpedate;
            tv = c.tv; active = c.active; cancelled = c.cancelled; hasSpecialPermissions = c.hasSpecialPermissions;
        }
    }
}
