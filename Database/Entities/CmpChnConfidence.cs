using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.Entities
{
    using Database.DTOs.DayPartDTO;
    public class CmpChnConfidence { public int cmpid { get; set; } public int chid { get; set; } public int confidence { get; set; } }
}
