/*
 * Client row pairing the numeric clid with the client name clname.
 */
namespace Database.DTOs.ClientDTO
{
    public class ClientDTO { public int clid { get; set; } public string clname { get; set; } = ""; }
}
