/*
 * Order template families numbered 0 to 10, and whether an order template period is monthly or
 * weekly.
 */
namespace CampaignEditor.Orders
{
    public enum OrderTemplateFamily
    {
        Rts1 = 0,
        Rts2 = 1,
        PrvaParticular = 2,
        PinkMain = 3,
        PinkParticular = 4,
        Happy = 5,
        Superstar = 6,
        KurirTv = 7,
        Disney = 8,
        Cas = 9,
        UnaTv = 10
    }

    public enum OrderTemplatePeriodType
    {
        Month = 0,
        Week = 1
    }
}
