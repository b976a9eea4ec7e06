using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.Entities
{
    using Database.DTOs.DayPartDTO;
    public class MediaPlanRealized { public int id { get; set; } public int? chid { get; set; } }
}
