namespace Database.DTOs.GoalsDTO { public class GoalsDTO { public int cmpid { get; set; } public decimal grp { get; set; } public int ins { get; set; } public decimal budget { get; set; } } }
