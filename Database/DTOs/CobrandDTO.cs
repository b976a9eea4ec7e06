using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.CobrandDTO { public class CobrandDTO { public int cmpid { get; set; } public int chid { get; set; } public int brbrand { get; set; } public decimal coef { get; set; } } }
