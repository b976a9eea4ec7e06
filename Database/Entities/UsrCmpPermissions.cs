using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.Entities
{
    using Database.DTOs.DayPartDTO;
    public class UsrCmpPermissions { public int usrid { get; set; } public int cmpid { get; set; } public string usrname { get; set; } = ""; public string cmpname { get; set; } = ""; }
}
