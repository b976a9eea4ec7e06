/*
 * Dated entry of one plan line, with an optional spot code.
 */
namespace Database.Entities
{
    public class MediaPlanTerm { public int Xmptermid { get; set; } public int Xmpid { get; set; } public DateOnly Date { get; set; } public string? Spotcode { get; set; } }
}
