namespace Database.DTOs.UserClients { public class UserClientsDTO { public int usrid { get; set; } public int cliid { get; set; } public int usrlevel { get; set; } } }
