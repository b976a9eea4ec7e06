using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.UserSessionDTO { public class UserSessionDTO { public UserSessionDTO() { } public UserSessionDTO(int usrid, int cmpid) { this.usrid = usrid; this.cmpid = cmpid; } public int usrid { get; set; } public int cmpid { get; set; } } }
