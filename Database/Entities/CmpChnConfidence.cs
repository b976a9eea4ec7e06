/*
 * Confidence value stored for one campaign and channel pair.
 */
namespace Database.Entities
{
    public class CmpChnConfidence { public int cmpid { get; set; } public int chid { get; set; } public int confidence { get; set; } }
}
