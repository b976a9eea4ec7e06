using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.Entities
{
    using Database.DTOs.DayPartDTO;
    public class MediaPlanTerm { public int Xmptermid { get; set; } public int Xmpid { get; set; } public DateOnly Date { get; set; } public string? Spotcode { get; set; } }
}
