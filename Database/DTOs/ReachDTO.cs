namespace Database.DTOs.ReachDTO
{
    // The campaign's reach of one target: the share of the target reached once or more (1+), twice or more (2+), ...
    public class ReachDTO
    {
        public int cmpid { get; set; } public int targid { get; set; } public string targname { get; set; } = "";
        public decimal reach1 { get; set; } public decimal reach2 { get; set; } public decimal reach3 { get; set; }
    }
}
