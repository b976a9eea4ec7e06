/*
 * Links a user to a campaign, carrying both names alongside the ids.
 */
namespace Database.Entities
{
    public class UsrCmpPermissions { public int usrid { get; set; } public int cmpid { get; set; } public string usrname { get; set; } = ""; public string cmpname { get; set; } = ""; }
}
