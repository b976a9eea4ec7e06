/*
 * Lists airings from plan tuples on an Excel sheet. PopulateWorksheet first writes a header row at
 * rowOff. It then collects one airing for each spot code of each term inside the date range; when
 * filtering, a term's codes are compared with the matching term of ComparedTuples. The airings are
 * sorted by date, channel name and block time, then written one row each below the header. A spot
 * is found from its code character, and prices come from MediaPlanConverter.
 */
using Database.Entities;
using OfficeOpenXml;
using System.Globalization;

namespace CampaignEditor
{
    /// <summary>
    /// Writes the "Spot listing" sheet of the forecast print: one row per airing between the two
    /// dates, in date order, with the printed plan columns (channel 0, program 1, day part 2,
    /// position 3, start time 4, block time 6, price 41) and the spot aired.
    /// </summary>
    public class Listing
    {
        private readonly MediaPlanForecastData _forecastData;
        private readonly MediaPlanConverter _mpConverter;

        /// <summary>
        /// Each pair is a plan column number, looked up in columnsToPrint, and its header. Only
        /// these seven columns can appear, whatever other flags are set.
        /// </summary>
        private static readonly (int Index, string Header)[] _columns =
        {
            (0, "Channel"), (1, "Program"), (2, "Day part"), (3, "Position"), (4, "Start time"), (6, "Block time"), (41, "Price")
        };

        /// <summary>
        /// The version that added (filterType 1) and deleted (2) spots are counted against, as in
        /// MediaPlanGrid.
        /// </summary>
        public IEnumerable<MediaPlanTuple>? ComparedTuples { get; set; }

        public Listing(MediaPlanForecastData forecastData, MediaPlanConverter mpConverter)
        {
            _forecastData = forecastData;
            _mpConverter = mpConverter;
        }

        public void PopulateWorksheet(List<MediaPlanTuple> tuples, bool[] columnsToPrint, ExcelWorksheet worksheet, DateTime startDate,
            DateTime endDate, int rowOff, int colOff, bool showAllDecimals, int filterType)
        {
            // A flags array too short for an index drops that column: a length of 5 allows at most
            // columns 0 to 4.
            var printed = _columns.Where(column => column.Index < columnsToPrint.Length && columnsToPrint[column.Index]).ToList();
            // Header order matches the write loop: the date, then the chosen columns, then spot
            // code, name and length.
            var headers = new[] { "Date" }.Concat(printed.Select(column => column.Header)).Concat(new[] { "Spot code", "Spot", "Length" }).ToList();
            for (int i = 0; i < headers.Count; i++)
                worksheet.Cells[rowOff, colOff + i].Value = headers[i];
            worksheet.Cells[rowOff, colOff, rowOff, colOff + headers.Count - 1].Style.Font.Bold = true;

            var airings = new List<(DateOnly Date, MediaPlanTuple Tuple, MediaPlanTerm? Term, char Code)>();
            foreach (var tuple in tuples)
            {
                // The compared plan must match on channel, trimmed name, trimmed position and
                // block time. Without a match, other stays null and the previous code list is
                // empty.
                var compared = ComparedTuples?.FirstOrDefault(t => t.MediaPlan.chid == tuple.MediaPlan.chid && t.MediaPlan.Name.Trim() == tuple.MediaPlan.Name.Trim()
                    && t.MediaPlan.Position.Trim() == tuple.MediaPlan.Position.Trim() && t.MediaPlan.Blocktime == tuple.MediaPlan.Blocktime);
                for (int i = 0; i < tuple.Terms.Length; i++)
                {
                    var term = tuple.Terms[i];
                    var other = compared?.Terms.ElementAtOrDefault(i);
                    // The compared term's date stands in when the current term is null, so spots
                    // deleted from a day that is now empty still list.
                    var date = term?.Date ?? other?.Date;
                    if (date == null || date < DateOnly.FromDateTime(startDate) || date > DateOnly.FromDateTime(endDate))
                        continue;
                    var current = MediaPlanConverter.GetTermSpotcodes(term).ToList();
                    var previous = MediaPlanConverter.GetTermSpotcodes(other).ToList();
                    // Remove takes one matching code per hit, so duplicates count. For example,
                    // current A,A,B against previous A,B gives the added list [A].
                    var codes = filterType switch
                    {
                        1 => current.Where(c => !previous.Remove(c)).ToList(),
                        2 => previous.Where(c => !current.Remove(c)).ToList(),
                        _ => current
                    };
                    // Deleted spots (filter 2) carry the compared term, so their price comes from
                    // that version.
                    airings.AddRange(codes.Select(code => (date.Value, tuple, filterType == 2 ? other : term, code)));
                }
            }

            int row = rowOff + 1;
            foreach (var (date, tuple, term, code) in airings.OrderBy(a => a.Date).ThenBy(a => GetChannelName(a.Tuple.MediaPlan.chid)).ThenBy(a => a.Tuple.MediaPlan.Blocktime))
            {
                // A spot matches when its trimmed code starts with the character. With no match,
                // name, length and price stay empty.
                var spot = _forecastData.Spots.FirstOrDefault(s => s.spotcode.Trim().StartsWith(code));
                var mp = tuple.MediaPlan;
                int col = colOff;
                worksheet.Cells[row, col].Value = date.ToDateTime(TimeOnly.MinValue);
                worksheet.Cells[row, col++].Style.Numberformat.Format = "dd.MM.yyyy";
                foreach (var column in printed)
                {
                    // Columns 4 and 6 both print the block time. Any other index that reaches the
                    // default is the price, null when the spot or term is missing.
                    object? value = column.Index switch
                    {
                        0 => GetChannelName(mp.chid),
                        1 => mp.Name.Trim(),
                        2 => mp.DayPart?.name.Trim() ?? "",
                        3 => mp.Position.Trim(),
                        4 or 6 => mp.Blocktime?.Trim(),
                        _ => spot == null || term == null ? null : _mpConverter.CalculateTermSpotPrice(mp, term, spot)
                    };
                    // Only decimal values, which here means the price, are rounded to two places
                    // unless showAllDecimals is set; 12.3456 becomes 12.35.
                    worksheet.Cells[row, col++].Value = value is decimal number && !showAllDecimals ? Math.Round(number, 2) : value;
                }
                worksheet.Cells[row, col++].Value = code.ToString(CultureInfo.InvariantCulture);
                worksheet.Cells[row, col++].Value = spot?.spotname.Trim();
                worksheet.Cells[row, col].Value = spot?.spotlength;
                row++;
            }
        }

        private string GetChannelName(int chid)
        {
            // Falls back to the numeric id when the channel is unknown, so sorting and printing
            // still work.
            return _forecastData.ChidChannelDict.TryGetValue(chid, out var channel) ? channel.chname.Trim() : chid.ToString();
        }
    }
}
