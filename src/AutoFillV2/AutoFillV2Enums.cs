/*
 * Options for auto-fill: which way a constraint may deviate, the time interval granularity, and
 * the metric being filled.
 */
namespace CampaignEditor.AutoFillV2
{
    public enum AutoFillV2ConstraintDirection
    {
        Flexible = 0,
        Minimum = 1,
        Maximum = 2
    }

    public enum AutoFillV2IntervalMode
    {
        Week = 0,
        Month = 1,
        Day = 2
    }

    public enum AutoFillV2MetricType
    {
        GRP = 0,
        Budget = 1,
        Insertations = 2
    }
}
