namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// One metric row of the summary grid, with its value for each target.
    /// </summary>
    public class SummaryGoalsRow
    {
        public string Metric { get; set; } = "";
        public decimal PrimaryTarget { get; set; }
        public decimal BuyingTarget { get; set; }
        public decimal SecondaryTarget { get; set; }
        public decimal TertiaryTarget { get; set; }
    }
}
