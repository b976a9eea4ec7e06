/*
 * Shows per-day-part spot goal totals in a WPF data grid and writes the same totals to an Excel
 * worksheet. ConstructGrid binds the grid to an empty collection. AssignDataValues then sums the
 * goals into a shared dictionary keyed by day part, and BindDataValues turns that dictionary into
 * grid rows. PopulateWorksheet reads the same dictionary, so it reflects whatever the last
 * AssignDataValues call produced.
 */
using Database.DTOs.SpotDTO;
using Database.DTOs.ChannelDTO;
using Database.Entities;
using Database.DTOs.DayPartDTO;
using OfficeOpenXml;
using System.Collections.Generic;
using System.Windows.Controls;
using System;
using CampaignEditor.Helpers;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// Interaction logic for DayPartGoalsGrid.xaml
    /// </summary>
    public partial class DayPartGoalsGrid : UserControl
    {
        public MediaPlanForecastData _forecastData;
        public DateOnly SeparationDate { get; set; }

        /// <summary>
        /// Day part to summed goals, rebuilt by TransformData and read by BindDataValues,
        /// PopulateWorksheet and AddDayPart.
        /// </summary>
        private Dictionary<DayPartDTO, SpotGoals> _dictionary = new Dictionary<DayPartDTO, SpotGoals>();
        public DateTime startDate; public DateTime endDate;
        /// <summary>
        /// The grid's ItemsSource; its contents are replaced rather than the collection itself, so
        /// the binding set in ConstructGrid keeps working.
        /// </summary>
        private ObservableRangeCollection<DayPartGoals> _values = new ObservableRangeCollection<DayPartGoals>();
        public DayPartGoalsGrid()
        {
            InitializeComponent();
        }
        /// <summary>
        /// contructs the grid, bbut doesnt fill it with data (it sets the data for the grid to be filled in) 
        /// </summary>
        public void ConstructGrid(DateTime startDate, DateTime endDate)
        {
            // endDate is kept because TransformData reads the day after it as the summed day.
            this.startDate = startDate;
            this.endDate = endDate;
            this.dgGrid.ItemsSource = _values;
        }
        public void AssignDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> data)
        {
            // for day part, you only need the last day (since it will ahve the sum)
            TransformData(data);
        }
        /// <summary>
        /// Adds together every spot's goals for each day part from the day after endDate. Each
        /// channel must have an entry for that date, or the indexer throws KeyNotFoundException.
        /// </summary>
        private void TransformData(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> data)
        {
            // The sums of all channels together; the Total entry (chid -1) would count them twice.
            _dictionary = new Dictionary<DayPartDTO, SpotGoals>();
            foreach (KeyValuePair<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> dataFragment in data)
            {
                ChannelDTO currentChannel = dataFragment.Key; var currentDay = dataFragment.Value;
                var currentId = currentChannel.chid;
                if (currentId == -1) continue;
                var picked_day = currentDay[DateOnly.FromDateTime(this.endDate.AddDays(1))];
                foreach (KeyValuePair<SpotDTO, Dictionary<DayPartDTO, SpotGoals>> spot_pair in picked_day)
                {
                    foreach (KeyValuePair<DayPartDTO, SpotGoals> daypart_pair in spot_pair.Value)
                    {
                        // The first occurrence of a day part stores that channel's value; later
                        // channels and spots are merged with the SpotGoals + operator.
                        if (_dictionary.ContainsKey(daypart_pair.Key))
                            _dictionary[daypart_pair.Key] += daypart_pair.Value;
                        else
                            _dictionary[daypart_pair.Key] = daypart_pair.Value;
                    }
                }


            }
        }
        /// <summary>
        /// Run after AssignDataValues, since it only copies what TransformData left in _dictionary.
        /// </summary>
        public void BindDataValues()
        {

            var list = new List<DayPartGoals>();
            foreach (DayPartDTO dp in _dictionary.Keys)
            {
                // Day parts with dpid -2 get no grid row, although PopulateWorksheet still writes
                // them.
                if (dp.dpid == -2) continue;
                var unit = new DayPartGoals(dp);
                // SpotGoals.Grp fills the row's Grp1; the other fields map by matching name.
                unit.Insertations = _dictionary[dp].Insertations; unit.Grp1 = _dictionary[dp].Grp; unit.Grp2 = _dictionary[dp].Grp2; unit.Grp3 = _dictionary[dp].Grp3; unit.Budget = _dictionary[dp].Budget;
                list.Add(unit);
            }


            // ReplaceRange swaps the whole row set in one call on the bound collection.
            _values.ReplaceRange(list);
        }
        /// <summary>
        /// Writes a header row at rowOff and one row per day part below it, starting at rowOff + 1.
        /// </summary>
        public void PopulateWorksheet(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
        {
            var picked_daypart = _dictionary.Keys;
            // first create headers
            AddHeader(worksheet, rowOff, colOff);
            // Columns colOff+1 to colOff+5 (INS, the three GRPs and BUD) get a two-decimal number
            // format.
            for (int j = 1; j <= 5; j++)
            {
                int currentCol = colOff + j;
                worksheet.Column(currentCol).Style.Numberformat.Format = "0.00";
            }
            int i = 1;
            foreach (DayPartDTO dp in picked_daypart)
            {
                // The dpid -1 entry is left out only when its insertion count is zero. For
                // example, with rowOff 1 and three day parts of which this one is skipped, data
                // goes to rows 2 and 3.
                if (dp.dpid == -1 && _dictionary.ContainsKey(dp) && _dictionary[dp].Insertations==0) continue;
                AddDayPart(dp, worksheet, rowOff + i, colOff, showAllDecimals);
                i++;
            }

        }
        /// <summary>
        /// Writes six header labels from colOff to colOff+5, centred, with thin black left and
        /// right borders and a solid fill.
        /// </summary>
        private void AddHeader(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1)
        {
            List<ExcelRange> all_cells = new List<ExcelRange>();
            all_cells.Add(worksheet.Cells[rowOff, colOff]);
            worksheet.Cells[rowOff, colOff].Value = "Day part";
            all_cells.Add(worksheet.Cells[rowOff, colOff + 1]);
            worksheet.Cells[rowOff, colOff + 1].Value = "INS";
            all_cells.Add(worksheet.Cells[rowOff, colOff + 2]);
            worksheet.Cells[rowOff, colOff + 2].Value = "GRP 1";
            all_cells.Add(worksheet.Cells[rowOff, colOff + 3]);
            worksheet.Cells[rowOff, colOff + 3].Value = "GRP 2";
            all_cells.Add(worksheet.Cells[rowOff, colOff + 4]);
            worksheet.Cells[rowOff, colOff + 4].Value = "GRP 3";
            all_cells.Add(worksheet.Cells[rowOff, colOff + 5]);
            worksheet.Cells[rowOff, colOff + 5].Value = "BUD";
            foreach (ExcelRange er in all_cells)
            {
                er.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                er.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                er.Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                er.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                er.Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                er.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                er.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#DAA520"));
            }
        }

        /// <summary>
        /// Writes one day part's name and values across six columns of the given row.
        /// </summary>
        private void AddDayPart(DayPartDTO dayPart, ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
        {
            var unit = _dictionary[dayPart];
            worksheet.Cells[rowOff, colOff].Value = dayPart.name.Trim();
            worksheet.Cells[rowOff, colOff + 1].Value = unit.Insertations;

            // With showAllDecimals the raw values go in unrounded and are shown through the
            // column's 0.00 format.
            if (showAllDecimals)
            {
                worksheet.Cells[rowOff, colOff + 2].Value = unit.Grp;
                worksheet.Cells[rowOff, colOff + 3].Value = unit.Grp2;
                worksheet.Cells[rowOff, colOff + 4].Value = unit.Grp3;
                worksheet.Cells[rowOff, colOff + 5].Value = unit.Budget;
                return;
            }

            // Math.Round with no digits rounds a midpoint to the even whole number, so 2.5 becomes
            // 2 and 3.5 becomes 4.
            worksheet.Cells[rowOff, colOff + 2].Value = Math.Round(unit.Grp);
            worksheet.Cells[rowOff, colOff + 3].Value = Math.Round(unit.Grp2);
            worksheet.Cells[rowOff, colOff + 4].Value = Math.Round(unit.Grp3);
            // Budget is stored as formatted text, not a number. For example, 12345.678 becomes
            // "12,345.68" with current-culture separators, so the column's number format does not
            // apply to it.
            worksheet.Cells[rowOff, colOff + 5].Value = Math.Round(unit.Budget, 2).ToString("#,##0.00");

        }
    }

}
