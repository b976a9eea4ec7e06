using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.ReachDTO { public class ReachDTO { public int cmpid { get; set; } } }
