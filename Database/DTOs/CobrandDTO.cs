namespace Database.DTOs.CobrandDTO { public class CobrandDTO { } }
