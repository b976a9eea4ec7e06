using Database.DTOs.BrandDTO;
using Database.DTOs.ClientDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.TargetDTO;
using Database.Entities;
using OfficeOpenXml;
using System.Globalization;

namespace CampaignEditor.GarveVia
{
    /// <summary>
    /// The campaign's media-house workbook: the "Summary" sheet (campaign info, the agency fee rate
    /// in C14 that the channels split reads, then the channels, day parts, weeks and TVC splits of
    /// one row per airing) and the "Schema" sheet (the programs with spots, day by day).
    /// </summary>
    public class MediaHouseWorkbook
    {
        private readonly MediaPlanForecastData _forecastData;
        private readonly MediaPlanConverter _mpConverter;
        // No buying target of a channel group is stored anywhere: its definition stays empty.
        private readonly TargetDTO _buyingTarget = new TargetDTO();

        public MediaHouseWorkbook(MediaPlanForecastData forecastData, MediaPlanConverter mpConverter)
        {
            _forecastData = forecastData;
            _mpConverter = mpConverter;
        }

        /// <summary>
        /// One row per airing: each spot code in a plan's terms that names a spot of the campaign.
        /// GRPs are the plan's ratings of the campaign's targets (and of the buying target), EqGRPs
        /// the same for a 30-second spot, as in the report grids.
        /// </summary>
        public List<MHDataEntity> GetData(IEnumerable<MediaPlanTuple> tuples)
        {
            var data = new List<MHDataEntity>();
            foreach (var tuple in tuples)
            {
                var plan = tuple.MediaPlan;
                var channel = _forecastData.Channels.FirstOrDefault(ch => ch.chid == plan.chid);
                if (channel == null)
                    continue;

                foreach (var term in tuple.Terms)
                {
                    foreach (char code in MediaPlanConverter.GetTermSpotcodes(term))
                    {
                        var spot = _forecastData.Spots.FirstOrDefault(s => s.spotcode.Trim().Length > 0 && s.spotcode.Trim()[0] == code);
                        if (spot == null)
                            continue;

                        decimal eq = spot.spotlength / 30m;
                        decimal price = _mpConverter.CalculateTermSpotPrice(plan, term!, spot);
                        var date = term!.Date.ToDateTime(TimeOnly.MinValue);
                        data.Add(new MHDataEntity
                        {
                            Date = term.Date,
                            Time = plan.Blocktime,
                            // The Monday of the airing's (ISO) week.
                            WeekFrom = DateOnly.FromDateTime(ISOWeek.ToDateTime(ISOWeek.GetYear(date), TimeFormat.GetWeekOfYear(date), DayOfWeek.Monday)),
                            Channel = channel.chname.Trim(),
                            ChannelGroup = _forecastData.GetChannelGroup(channel),
                            Spot = spot,
                            Spotname = spot.spotname.Trim(),
                            DayPart = plan.DayPart ?? _forecastData.EmptyDayPart,
                            BuyingTarget = _buyingTarget,
                            Grp1 = plan.Amrp1, Grp2 = plan.Amrp2, Grp3 = plan.Amrp3, GrpSale = plan.Amrpsale,
                            EqGRP1 = plan.Amrp1 * eq, EqGRP2 = plan.Amrp2 * eq, EqGRP3 = plan.Amrp3 * eq, EqGRPSale = plan.Amrpsale * eq,
                            EUR = price,
                            Cpp = plan.Amrp1 * eq == 0 ? 0 : price / (plan.Amrp1 * eq)
                        });
                    }
                }
            }
            return data;
        }

        // The primary GRPs of each channel group in each of the client's day parts.
        private static List<MHDPEntity> GetDayPartData(List<MHDataEntity> data, DayPartDTO[] dayParts)
        {
            var entities = new List<MHDPEntity>();
            foreach (var group in data.Select(row => row.ChannelGroup).Distinct())
            {
                var entity = new MHDPEntity(group, dayParts.Length);
                for (int i = 0; i < dayParts.Length; i++)
                    entity.AddTrpForDayPart(data.Where(row => row.ChannelGroup == group && row.DayPart.dpid == dayParts[i].dpid).Sum(row => row.Grp1), i);
                entities.Add(entity);
            }
            return entities;
        }

        public void Write(ExcelPackage package, ClientDTO client, IEnumerable<BrandDTO> brands, IEnumerable<MediaPlanTuple> tuples)
        {
            var planned = tuples.Where(tuple => tuple.MediaPlan.Insertations > 0).ToList();
            var data = GetData(planned);
            // National groups first, then by priority, as the group editor lists them.
            var groups = data.Select(row => row.ChannelGroup).Distinct().OrderByDescending(g => g.IsNational).ThenByDescending(g => g.Priority).ToList();
            var dayParts = _forecastData.DayPartsDict.Keys.ToArray();
            var targets = _forecastData.Targets;
            var info = new PrintMHInfoTable.MHInfoTable { Client = client, Brands = brands.ToList(), Campaign = _forecastData.Campaign, Targets = targets };

            var summary = package.Workbook.Worksheets.Add("Summary");
            PrintMHInfoTable.PopulateWorksheet(summary, info, 2, 2);
            // No agency fee rate is stored for a campaign: 0 until the user types the rate here.
            summary.Cells[14, 2].Value = "Agency fee";
            summary.Cells[14, 3].Value = 0m;
            MHTableTheme.FillCellBoldPopStyle(summary, 14, 2, 14, 3);
            MHTableTheme.SetCellPercentFormat(summary, 14, 3);

            int row = 16;
            row += PrintChannelGroupsTable.PopulateWorksheet(summary, new PrintChannelGroupsTable.ChannelGroupsTableInfo
            {
                ChannelGroups = groups, Data = data, Targets = targets,
                BuyingTargetsByGroup = groups.ToDictionary(g => g.chgrid, g => _buyingTarget)
            }, row, 2) + 1;
            row += PrintDayPartTable.PopulateWorksheet(summary, new PrintDayPartTable.DayPartTableInfo
            {
                MHDPEntities = GetDayPartData(data, dayParts), DayParts = dayParts, ChannelGroups = groups.ToArray(), DayPartsDict = _forecastData.DayPartsDict
            }, row, 2) + 1;
            row += PrintWeeksTable.PopulateWorksheet(summary, new PrintWeeksTable.WeeksTableInfo { MHDataEntities = data }, row, 2) + 1;
            PrintTVCTable.PopulateWorksheet(summary, new PrintTVCTable.TVCTableInfo { MHDataEntities = data, Spots = _forecastData.Spots }, row, 2);

            var schema = package.Workbook.Worksheets.Add("Schema");
            row = 1 + PrintMHInfoTable.PopulateWorksheetShorten(schema, info, 1, 1) + 1;
            row += PrintTVCTable.PopulateSmallWorksheet(schema, _forecastData.Spots, row, 1) + 1;
            PrintSchemaTable.PopulateWorksheet(schema, new PrintSchemaTable.SchemaTableInfo
            {
                MPTuples = planned, Targets = targets, Channels = _forecastData.Channels, Campaign = _forecastData.Campaign
            }, row, 1);
        }
    }
}
