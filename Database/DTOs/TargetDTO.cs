/*
 * Target row with a name, owner id, description, two definition strings and a tv flag.
 * CreateTargetDTO carries the same values without the id for an insert. UpdateTargetDTO adds
 * targid so the row to change can be found.
 */
namespace Database.DTOs.TargetDTO
{
    public class TargetDTO
    {
        public int targid { get; set; } public string targname { get; set; } = ""; public int targown { get; set; }
        public string targdesc { get; set; } = ""; public string targdefi { get; set; } = ""; public string targdefp { get; set; } = ""; public bool tv { get; set; }
    }
    public class CreateTargetDTO
    {
        public CreateTargetDTO(string targname, int targown, string targdesc, string targdefi, string targdefp, bool tv)
        { this.targname = targname; this.targown = targown; this.targdesc = targdesc; this.targdefi = targdefi; this.targdefp = targdefp; this.tv = tv; }
        /// <summary>
        /// Unlike in TargetDTO, these strings have no empty default, so a null passed to the
        /// constructor is stored as null.
        /// </summary>
        public string targname { get; set; } public int targown { get; set; } public string targdesc { get; set; } public string targdefi { get; set; } public string targdefp { get; set; } public bool tv { get; set; }
    }
    public class UpdateTargetDTO : CreateTargetDTO
    {
        public UpdateTargetDTO(int targid, string targname, int targown, string targdesc, string targdefi, string targdefp, bool tv)
            : base(targname, targown, targdesc, targdefi, targdefp, tv) { this.targid = targid; }
        public int targid { get; set; }
    }
}
