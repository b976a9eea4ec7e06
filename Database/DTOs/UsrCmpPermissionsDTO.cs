using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.UsrCmpPermissionsDTO { public class UsrCmpPermissionsDTO { public UsrCmpPermissionsDTO(int usrid, int cmpid) { this.usrid = usrid; this.cmpid = cmpid; } public int usrid { get; set; } public int cmpid { get; set; } } }
