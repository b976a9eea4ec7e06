using CampaignEditor.Converters;
using Database.DTOs.SpotDTO;
using Database.Entities;
using OfficeOpenXml;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// The campaign's programs, one row per media plan, with one column per campaign day holding
    /// the spot codes placed in that day's term. Typing codes into a day cell edits the term.
    /// </summary>
    public partial class MediaPlanGrid : UserControl
    {
        // Column positions as PrintForecastOrders prints them (0-6, 41 and 42), so the "Program
        // Schema" sheet has start time in E and block time in G as the order extraction reads
        // them; the day columns follow column 42. The plan holds no end time: its column only
        // keeps the printed positions and is empty; it and the days column are hidden in the grid.
        private static readonly (int Index, string Header, Func<MediaPlanGrid, MediaPlanTuple, object?> Value, string? Path)[] _columns =
        {
            (0, "Channel", (g, t) => g.GetChannelName(t.MediaPlan.chid), "MediaPlan.chid"),
            (1, "Program", (g, t) => t.MediaPlan.Name.Trim(), "MediaPlan.Name"),
            (2, "Day part", (g, t) => t.MediaPlan.DayPart?.name.Trim() ?? "", "MediaPlan.Blocktime"),
            (3, "Position", (g, t) => t.MediaPlan.Position.Trim(), "MediaPlan.Position"),
            (4, "Start time", (g, t) => t.MediaPlan.Blocktime?.Trim(), "MediaPlan.Blocktime"),
            (5, "End time", (g, t) => null, null),
            (6, "Block time", (g, t) => t.MediaPlan.Blocktime?.Trim(), "MediaPlan.Blocktime"),
            (7, "AMR 1", (g, t) => t.MediaPlan.Amrp1, "MediaPlan.Amrp1"),
            (8, "AMR 2", (g, t) => t.MediaPlan.Amrp2, "MediaPlan.Amrp2"),
            (9, "AMR 3", (g, t) => t.MediaPlan.Amrp3, "MediaPlan.Amrp3"),
            (10, "AMR sale", (g, t) => t.MediaPlan.Amrpsale, "MediaPlan.Amrpsale"),
            (11, "Affinity", (g, t) => t.MediaPlan.Affinity, "MediaPlan.Affinity"),
            (12, "CPSP", (g, t) => t.MediaPlan.PricePerSecond, "MediaPlan.PricePerSecond"),
            (13, "Coef A", (g, t) => t.MediaPlan.CoefA, "MediaPlan.CoefA"),
            (14, "Coef B", (g, t) => t.MediaPlan.CoefB, "MediaPlan.CoefB"),
            (15, "Airings", (g, t) => t.MediaPlan.Insertations, "MediaPlan.Insertations"),
            (41, "BUDGET", (g, t) => t.MediaPlan.Price, "MediaPlan.Price"),
            // The extraction reads the column after BUDGET as the program's weekdays: the days
            // (1 Monday to 7 Sunday) on which the plan has terms.
            (42, "Days", (g, t) => string.Concat(t.Terms.OfType<MediaPlanTerm>().Select(term => (int)term.Date.DayOfWeek == 0 ? 7 : (int)term.Date.DayOfWeek).Distinct().Order()), null),
        };

        private MediaPlanForecastData _forecastData = new MediaPlanForecastData();
        private DateOnly _startDate;
        private bool _isReadOnly;

        /// <summary>
        /// The tuples of the version the spots are compared with when only added or deleted spots
        /// are printed (the latest sent version); null means nothing was sent yet.
        /// </summary>
        public IEnumerable<MediaPlanTuple>? ComparedTuples { get; set; }

        /// <summary>
        /// Raised after the spot codes of a term were changed in the grid; the handler recalculates
        /// the term's plan.
        /// </summary>
        public event EventHandler<Helpers.UpdatedTermEventArgs>? TermChanged;

        public MediaPlanGrid()
        {
            InitializeComponent();
        }

        public void Initialize(MediaPlanForecastData forecastData, IEnumerable<MediaPlanTuple> tuples, bool isReadOnly)
        {
            _forecastData = forecastData;
            _isReadOnly = isReadOnly;
            _startDate = TimeFormat.YMDStringToDateOnly(forecastData.Campaign.cmpsdate);
            var endDate = TimeFormat.YMDStringToDateOnly(forecastData.Campaign.cmpedate);

            dgMediaPlans.Columns.Clear();
            dgMediaPlans.IsReadOnly = isReadOnly;
            foreach (var column in _columns)
            {
                var heat = column.Index switch { >= 7 and <= 10 => "pRTG", 11 => "Affinity", 12 => "CPSP", 13 => "CoefA", 14 => "CoefB", _ => null };
                dgMediaPlans.Columns.Add(new DataGridTextColumn
                {
                    Header = column.Header,
                    IsReadOnly = true,
                    Visibility = column.Path == null ? Visibility.Collapsed : Visibility.Visible,
                    CellStyle = heat == null ? null : HeatStyle(column.Path!, heat),
                    Binding = column.Path == null ? null : new Binding(column.Path)
                    {
                        // The day part of the block time, from the client's day-part times.
                        Converter = column.Index switch { 0 => new ChannelNameConverter(this), 2 => new BlockTimeToDayPartConverter(), _ => null },
                        ConverterParameter = column.Index == 2 ? forecastData.DayPartsDict : null,
                        StringFormat = column.Index >= 7 && column.Index <= 41 ? "N2" : null
                    }
                });
            }
            for (int i = 0; startDateAdd(i) <= endDate; i++)
            {
                dgMediaPlans.Columns.Add(new DataGridTextColumn
                {
                    Header = startDateAdd(i).ToString("dd.MM.", CultureInfo.CurrentCulture) + "\n" + startDateAdd(i).ToString("ddd", CultureInfo.CurrentCulture),
                    Binding = new Binding($"Terms[{i}].Spotcode") { Mode = BindingMode.OneWay },
                    Width = 32
                });
            }
            dgMediaPlans.ItemsSource = tuples;

            DateOnly startDateAdd(int days) => _startDate.AddDays(days);
        }

        public IEnumerable<MediaPlanTuple> SelectedTuples =>
            dgMediaPlans.SelectedCells.Select(cell => cell.Item).OfType<MediaPlanTuple>().Distinct().ToList();

        /// <summary>
        /// The terms of the selected day cells (days without a term are left out).
        /// </summary>
        public IEnumerable<MediaPlanTerm> SelectedTerms =>
            dgMediaPlans.SelectedCells
                .Where(cell => cell.Item is MediaPlanTuple && GetDayIndex(cell.Column) >= 0)
                .Select(cell => ((MediaPlanTuple)cell.Item).Terms.ElementAtOrDefault(GetDayIndex(cell.Column)))
                .OfType<MediaPlanTerm>()
                .ToList();

        /// <summary>
        /// Shows changed values and the current channel filter, once a running edit has ended.
        /// </summary>
        public void Refresh()
        {
            Dispatcher.BeginInvoke(() =>
            {
                dgMediaPlans.CommitEdit(DataGridEditingUnit.Row, true);
                dgMediaPlans.Items.Refresh();
            });
        }

        // Negative for the program columns.
        private int GetDayIndex(DataGridColumn column)
        {
            return dgMediaPlans.Columns.IndexOf(column) - _columns.Length;
        }

        // Metric cells tinted by their value; a selected cell keeps the selection colour.
        private static Style HeatStyle(string path, string mode)
        {
            var style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(DataGridCell.BackgroundProperty, new Binding(path) { Converter = new MetricHeatBrushConverter(), ConverterParameter = mode }));
            style.Triggers.Add(new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true, Setters = { new Setter(DataGridCell.BackgroundProperty, SystemColors.HighlightBrush) } });
            return style;
        }

        private string GetChannelName(int chid)
        {
            return _forecastData.ChidChannelDict.TryGetValue(chid, out var channel) ? channel.chname.Trim() : chid.ToString();
        }

        private void dgMediaPlans_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            int dayIndex = GetDayIndex(e.Column);
            // Only existing terms take spots; read-only campaigns take none.
            if (_isReadOnly || dayIndex < 0 || e.Row.Item is not MediaPlanTuple tuple || tuple.Terms.ElementAtOrDefault(dayIndex) == null)
                e.Cancel = true;
        }

        private void dgMediaPlans_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not MediaPlanTuple tuple
                || e.EditingElement is not TextBox textBox)
                return;

            var term = tuple.Terms[GetDayIndex(e.Column)]!;
            var allowed = _forecastData.Spots.Select(spot => spot.spotcode.Trim()).Where(code => code.Length > 0)
                                             .Select(code => code[0]).ToHashSet();
            var newCodes = textBox.Text.Trim();
            var wrong = MediaPlanConverter.GetTermSpotcodes(new MediaPlanTerm { Spotcode = newCodes }).Where(c => !allowed.Contains(c)).ToList();
            if (wrong.Count > 0)
            {
                MessageBox.Show($"The campaign has no spot '{string.Join("', '", wrong)}'.", "Spots");
                e.Cancel = true;
                return;
            }
            if ((term.Spotcode ?? "") == newCodes)
                return;

            term.Spotcode = newCodes.Length == 0 ? null : newCodes;
            TermChanged?.Invoke(this, new Helpers.UpdatedTermEventArgs(term));
        }

        /// <summary>
        /// Writes the "Program Schema" sheet: the printed attribute columns in order (the BUDGET
        /// column and the airings after it), then one column per day from startDate to endDate.
        /// filterType 0 prints the spots placed, 1 only those added and 2 only those deleted since
        /// the compared version; rows without such spots are left out of 1 and 2.
        /// </summary>
        public void PopulateWorksheet(List<MediaPlanTuple> tuples, bool[] columnsToPrint, ExcelWorksheet worksheet, int rowOff, int colOff,
            bool showAllDecimals, int filterType, DateTime? startDate, DateTime? endDate)
        {
            var start = DateOnly.FromDateTime(startDate ?? TimeFormat.YMDStringToDateTime(_forecastData.Campaign.cmpsdate));
            var end = DateOnly.FromDateTime(endDate ?? TimeFormat.YMDStringToDateTime(_forecastData.Campaign.cmpedate));
            var printed = _columns.Where(column => column.Index < columnsToPrint.Length && columnsToPrint[column.Index]).ToList();
            int days = end.DayNumber - start.DayNumber + 1;

            int col = colOff;
            foreach (var column in printed)
                worksheet.Cells[rowOff, col++].Value = column.Header;
            for (int d = 0; d < days; d++)
                worksheet.Cells[rowOff, col + d].Value = start.AddDays(d).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            worksheet.Cells[rowOff, colOff, rowOff, col + days - 1].Style.Font.Bold = true;

            int row = rowOff + 1;
            foreach (var tuple in tuples)
            {
                var compared = FindCompared(tuple);
                var letters = new string[days];
                for (int d = 0; d < days; d++)
                {
                    int termIndex = start.AddDays(d).DayNumber - _startDate.DayNumber;
                    var current = GetCodes(tuple, termIndex);
                    var other = GetCodes(compared, termIndex);
                    letters[d] = filterType switch
                    {
                        1 => Subtract(current, other),
                        2 => Subtract(other, current),
                        _ => current
                    };
                }
                if (filterType != 0 && letters.All(string.IsNullOrEmpty))
                    continue;

                col = colOff;
                foreach (var column in printed)
                {
                    var value = column.Value(this, tuple);
                    if (value is decimal number && !showAllDecimals)
                        value = Math.Round(number, 2);
                    worksheet.Cells[row, col++].Value = value;
                }
                for (int d = 0; d < days; d++)
                    worksheet.Cells[row, col + d].Value = letters[d];
                row++;
            }

            for (int i = colOff; i < col; i++)
                worksheet.Column(i).AutoFit();
        }

        private static string GetCodes(MediaPlanTuple? tuple, int termIndex)
        {
            if (tuple == null || termIndex < 0 || termIndex >= tuple.Terms.Length)
                return "";
            return new string(MediaPlanConverter.GetTermSpotcodes(tuple.Terms[termIndex]).ToArray());
        }

        // The codes of a that b does not hold, counting repeated codes.
        private static string Subtract(string a, string b)
        {
            var rest = b.ToList();
            return new string(a.Where(c => !rest.Remove(c)).ToArray());
        }

        // The same program in the compared version: same channel, name, position and block time.
        private MediaPlanTuple? FindCompared(MediaPlanTuple tuple)
        {
            var mp = tuple.MediaPlan;
            return ComparedTuples?.FirstOrDefault(t => t.MediaPlan.chid == mp.chid && t.MediaPlan.Name.Trim() == mp.Name.Trim()
                && t.MediaPlan.Position.Trim() == mp.Position.Trim() && t.MediaPlan.Blocktime == mp.Blocktime);
        }

        private sealed class ChannelNameConverter : IValueConverter
        {
            private readonly MediaPlanGrid _grid;
            public ChannelNameConverter(MediaPlanGrid grid) { _grid = grid; }
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => _grid.GetChannelName((int)value);
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }
    }
}
