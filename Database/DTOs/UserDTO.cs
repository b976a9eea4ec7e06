/*
 * User account row with a name, an access level and the stored usrpass value.
 */
namespace CampaignEditor.DTOs.UserDTO
{
    public class UserDTO
    {
        public int usrid { get; set; }
        public string usrname { get; set; } = "";
        public int usrlevel { get; set; }
        public string usrpass { get; set; } = "";
    }
}
