/*
 * Holds a single brand name that Dapper fills from a query's brand column.
 */
namespace Database.DTOs.BrandDTO
{
    public class BrandDTO
    {
        public string brand { get; set; } = "";
    }
}
