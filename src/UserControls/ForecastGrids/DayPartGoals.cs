using Database.DTOs.DayPartDTO;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// One row of the day-part goals grid; its columns are generated from these properties.
    /// </summary>
    public class DayPartGoals
    {
        private readonly DayPartDTO _dayPart;

        public DayPartGoals(DayPartDTO dayPart)
        {
            _dayPart = dayPart;
        }

        public string DayPart => _dayPart.name.Trim();
        public int Insertations { get; set; }
        public decimal Grp1 { get; set; }
        public decimal Grp2 { get; set; }
        public decimal Grp3 { get; set; }
        public decimal Budget { get; set; }
    }
}
