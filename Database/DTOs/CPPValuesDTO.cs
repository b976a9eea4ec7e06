using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.DTOs.CPPValuesDTO { public class CPPValuesDTO { public int id { get; set; } public int plid { get; set; } public string stime { get; set; } = ""; public string etime { get; set; } = ""; public string days { get; set; } = ""; public decimal cpp { get; set; } } }
