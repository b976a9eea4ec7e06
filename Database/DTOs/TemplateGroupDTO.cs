/*
 * Link rows between a channel template and a channel; the best-template-by-channel query joins
 * through them on templateid and chid.
 */
namespace Database.DTOs.TemplateGroupDTO
{
    public class TemplateGroupDTO { public int id { get; set; } public int templateid { get; set; } public int chid { get; set; } }
    public class CreateTemplateGroupDTO { public CreateTemplateGroupDTO(int templateid, int chid) { this.templateid = templateid; this.chid = chid; } public int templateid { get; set; } public int chid { get; set; } }
}
