using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.UserSessionDTO { public class UserSessionDTO { public int usrid { get; set; } public int cmpid { get; set; } } }
