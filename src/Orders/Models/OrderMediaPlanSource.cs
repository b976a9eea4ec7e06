/*
 * Media plan sources, where MediaHouse shares the value 0 with GarveVia.
 */
namespace CampaignEditor.Orders.Models
{
    public enum OrderMediaPlanSource
    {
        GarveVia = 0,
        MediaHouse = GarveVia,
        Dalvetra = 1,
        RalvoVan = 2,
        Listing = 3
    }
}
