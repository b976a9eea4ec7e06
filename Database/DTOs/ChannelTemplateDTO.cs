/*
 * Stored template file with its name, date and type; the file's bytes travel in filedata.
 * CreateChannelTemplateDTO carries every column except the id for an insert, whose query returns
 * the new id. UpdateChannelTemplateDTO adds that id for the update's WHERE clause.
 */
namespace Database.DTOs.ChannelTemplateDTO
{
    public class ChannelTemplateDTO
    {
        public int id { get; set; }
        public string name { get; set; } = "";
        public DateOnly templatedate { get; set; }
        public string filename { get; set; } = "";
        public byte[] filedata { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Defaults to "month". The repository's best-template lookups match this type exactly,
        /// with no case folding.
        /// </summary>
        public string templatetype { get; set; } = "month";
    }
    public class CreateChannelTemplateDTO
    {
        public CreateChannelTemplateDTO(string name, DateOnly templatedate, string filename, byte[] filedata, string templatetype)
        { this.name = name; this.templatedate = templatedate; this.filename = filename; this.filedata = filedata; this.templatetype = templatetype; }
        public string name { get; set; }
        public DateOnly templatedate { get; set; }
        public string filename { get; set; }
        public byte[] filedata { get; set; }
        public string templatetype { get; set; }
    }
    public class UpdateChannelTemplateDTO : CreateChannelTemplateDTO
    {
        public UpdateChannelTemplateDTO(int id, string name, DateOnly templatedate, string filename, byte[] filedata, string templatetype)
            : base(name, templatedate, filename, filedata, templatetype) { this.id = id; }
        public int id { get; set; }
    }
}
