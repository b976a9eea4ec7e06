namespace Database.DTOs.PricelistDTO { public class PricelistDTO { public int plid { get; set; } } }
