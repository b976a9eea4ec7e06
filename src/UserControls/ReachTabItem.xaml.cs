/*
 * Keeps one editable reach row per campaign target in the dgReach grid, and raises UpdateReach
 * with the current rows after each cell edit. Initialize has to run before any edit or export,
 * because it builds the row list that both the grid and PopulateWorksheet read. PopulateWorksheet
 * writes those same rows to an Excel sheet as a header line plus one line per target.
 */
using CampaignEditor.Helpers;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ReachDTO;
using OfficeOpenXml;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    /// <summary>
    /// The reach of the campaign per target, as entered; every change is passed on through
    /// UpdateReach.
    /// </summary>
    public partial class ReachTabItem : UserControl
    {
        /// <summary>
        /// The grid edits these objects in place, so values typed in the grid end up in this list.
        /// </summary>
        private List<ReachDTO> _reaches = new List<ReachDTO>();

        public event EventHandler<UpdateReachEventArgs>? UpdateReach;

        public ReachTabItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One row per target of the campaign; values already entered for a target stay.
        /// </summary>
        public void Initialize(CampaignDTO campaign, MediaPlanForecastData forecastData)
        {
            // Rebuilt in the order of forecastData.Targets. A row is kept when both its campaign
            // id and its target id match; otherwise a new empty row with the trimmed target name
            // is made. Rows for targets no longer listed are dropped.
            _reaches = forecastData.Targets
                .Select(target => _reaches.FirstOrDefault(r => r.cmpid == campaign.cmpid && r.targid == target.targid)
                                  ?? new ReachDTO { cmpid = campaign.cmpid, targid = target.targid, targname = target.targname.Trim() })
                .ToList();
            dgReach.ItemsSource = _reaches;
        }

        private void dgReach_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // The edited value reaches the row only after this event, so the update is queued.
            Dispatcher.BeginInvoke(() => UpdateReach?.Invoke(this, new UpdateReachEventArgs(_reaches.ToList())));
        }

        /// <summary>
        /// Headers go in row rowOff and target i in row rowOff + 1 + i, across columns colOff to
        /// colOff + 3. With the defaults the headers fill A1:D1 and the first target is in row 2.
        /// Unless showAllDecimals is set, each reach is rounded to two places, so 12.3456 is
        /// written as 12.35.
        /// </summary>
        public void PopulateWorksheet(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
        {
            string[] headers = { "Target", "Reach 1+ %", "Reach 2+ %", "Reach 3+ %" };
            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[rowOff, colOff + i].Value = headers[i];
                worksheet.Cells[rowOff, colOff + i].Style.Font.Bold = true;
                worksheet.Cells[rowOff, colOff + i].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells[rowOff, colOff + i].Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#DAA520"));
            }

            for (int row = 0; row < _reaches.Count; row++)
            {
                var reach = _reaches[row];
                worksheet.Cells[rowOff + 1 + row, colOff].Value = reach.targname;
                worksheet.Cells[rowOff + 1 + row, colOff + 1].Value = showAllDecimals ? reach.reach1 : Math.Round(reach.reach1, 2);
                worksheet.Cells[rowOff + 1 + row, colOff + 2].Value = showAllDecimals ? reach.reach2 : Math.Round(reach.reach2, 2);
                worksheet.Cells[rowOff + 1 + row, colOff + 3].Value = showAllDecimals ? reach.reach3 : Math.Round(reach.reach3, 2);
            }

            // Runs after every value is written, so the widths fit the header and data text.
            for (int col = colOff; col < colOff + headers.Length; col++)
                worksheet.Column(col).AutoFit();
        }
    }
}
