using CampaignEditor.Helpers;
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.ReachDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System.Windows.Controls;

namespace CampaignEditor.UserControls.ForecastGrids
{
    /// <summary>
    /// Builds the figures the report grids read from the campaign's plans and realizations: one
    /// entry per selected channel plus a "Total" entry with chid -1, each holding one bucket per
    /// campaign day in date order and a last bucket, dated the day after the campaign end, with
    /// the totals of the whole campaign. DataChanged tells the host to hand the new figures on.
    /// </summary>
    public class GridsDataManipulation
    {
        private readonly MediaPlanForecastData _forecastData;
        private readonly MediaPlanConverter _mpConverter;
        private readonly IEnumerable<MediaPlanTuple> _mpTuples;
        private IEnumerable<MediaPlanRealized> _mpRealized = Enumerable.Empty<MediaPlanRealized>();
        private readonly ChannelDTO _totalChannel = new ChannelDTO(-1, "Total", true);
        private List<ChannelDTO> _selectedChannels = new List<ChannelDTO>();

        private int _shownDpid = -2;
        private bool _clientDayParts = true;

        // channel -> date -> spot -> day part -> goals of the airings of that day
        private Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> _planned = new();
        private Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> _realized = new();

        public GridsDataManipulation(MediaPlanForecastData forecastData, MediaPlanConverter mpConverter, IEnumerable<MediaPlanTuple> mpTuples)
        {
            _forecastData = forecastData;
            _mpConverter = mpConverter;
            _mpTuples = mpTuples;
        }

        // The channel and group lists of the report part (ListViewChannelsItem); the host fills them.
        public ListView LvChannels { get; set; }
        public ListView LvGroups { get; set; }

        // The last day with imported realizations: comparisons with the plan stop there.
        public DateOnly SeparationDate { get; set; }

        public Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> Data { get; private set; } = new();
        public Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> DayPartData { get; private set; } = new();
        public string Mode { get; private set; } = "planned";
        // True when the P values hold the planned figures the shown ones are measured against.
        public bool UseDelta { get; private set; }
        public List<ReachDTO> Reaches { get; private set; } = new List<ReachDTO>();

        public event EventHandler? DataChanged;
        public event EventHandler? PlannedAdded;
        public event EventHandler<DateOnlyEventArgs>? RealizationsAdded;

        private DateOnly StartDate => TimeFormat.YMDStringToDateOnly(_forecastData.Campaign.cmpsdate);
        private DateOnly EndDate => TimeFormat.YMDStringToDateOnly(_forecastData.Campaign.cmpedate);

        public void AddPlanned()
        {
            RecalculateGoals();
            PlannedAdded?.Invoke(this, EventArgs.Empty);
        }

        public void AddRealizations(ObservableRangeCollection<MediaPlanRealized> mpRealized, DateOnly lastDateImport)
        {
            _mpRealized = mpRealized;
            SeparationDate = lastDateImport;
            RecalculateGoals();
            RealizationsAdded?.Invoke(this, new DateOnlyEventArgs(lastDateImport));
        }

        public void UpdatedRealization(DateOnly date, SpotDTO spot, int chrdsid)
        {
            RecalculateGoals();
        }

        public Task GoalsChanged()
        {
            RecalculateGoals();
            return Task.CompletedTask;
        }

        public Task TargetsChanged()
        {
            RecalculateGoals();
            return Task.CompletedTask;
        }

        public void SelectedChannelsChanged(IEnumerable<ChannelDTO> selectedChannels)
        {
            _selectedChannels = selectedChannels.ToList();
            TransformData();
        }

        /// <summary>
        /// true: day parts of the client (the plan's block time against the campaign's day parts);
        /// false: the day part the plan carries from the price list.
        /// </summary>
        public void SetDayParts(bool clientDayParts)
        {
            _clientDayParts = clientDayParts;
        }

        /// <summary>
        /// planned, realized, difference (realized - planned), togo (planned - realized),
        /// realizedplanned (realized against planned) and differenceapproved (the difference
        /// against planned).
        /// </summary>
        public void ChangeDataForShowing(string mode)
        {
            Mode = mode;
            TransformData();
        }

        public void ChangeDayPartForShowing(DayPartDTO dayPart)
        {
            _shownDpid = dayPart.dpid;
            TransformData();
        }

        public void UpdateTotalReach(IEnumerable<ReachDTO> reaches)
        {
            Reaches = reaches.ToList();
        }

        /// <summary>
        /// Unchecked airings (status 0) and statuses 1-4 count; 5, 6 and -1 count nothing (see
        /// ValidationLegend).
        /// </summary>
        public static bool IsCounted(MediaPlanRealized realized) => realized.status >= 0 && realized.status <= 4;

        /// <summary>
        /// Prices and rates every placed spot of the plans and every counted realization again.
        /// </summary>
        public void RecalculateGoals()
        {
            _planned = new();
            foreach (var tuple in _mpTuples)
            {
                var mediaPlan = tuple.MediaPlan;
                var channel = _forecastData.Channels.FirstOrDefault(ch => ch.chid == mediaPlan.chid);
                if (channel == null)
                    continue;

                var dayPart = _clientDayParts ? GetClientDayPart(mediaPlan.Blocktime) : (mediaPlan.DayPart ?? _forecastData.EmptyDayPart);
                foreach (var term in tuple.Terms)
                {
                    foreach (char spotcode in MediaPlanConverter.GetTermSpotcodes(term))
                    {
                        var spot = GetSpot(spotcode);
                        if (spot == null)
                            continue;

                        var price = _mpConverter.CalculateTermSpotPrice(mediaPlan, term!, spot);
                        Add(_planned, channel, term.Date, spot, dayPart,
                            Airing(mediaPlan.Amrp1, mediaPlan.Amrp2, mediaPlan.Amrp3, mediaPlan.Amrpsale, price, spot.spotlength));
                    }
                }
            }

            _realized = new();
            foreach (var realized in _mpRealized)
            {
                // Only 0-2 are paid.
                if (!IsCounted(realized))
                    continue;

                var channel = _forecastData.Channels.FirstOrDefault(ch => ch.chrdsid == realized.chid);
                var spot = string.IsNullOrWhiteSpace(realized.spotcode) ? null : GetSpot(realized.spotcode.Trim()[0]);
                if (channel == null || spot == null)
                    continue;

                var price = realized.status <= 2 ? realized.price : 0;
                Add(_realized, channel, realized.date, spot, GetClientDayPart(realized.stime),
                    Airing(realized.amrp1, realized.amrp2, realized.amrp3, realized.amrpsale, price, spot.spotlength));
            }

            TransformData();
        }

        /// <summary>
        /// Builds the shown figures from the computed ones for the selected channels, mode and day
        /// part, and raises DataChanged.
        /// </summary>
        public void TransformData()
        {
            var startDate = StartDate;
            var totalsDate = EndDate.AddDays(1);
            UseDelta = Mode == "realizedplanned" || Mode == "differenceapproved";

            var data = new Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>>();
            var dayPartData = new Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>>();
            foreach (var channel in _selectedChannels.Append(_totalChannel))
            {
                data[channel] = new();
                dayPartData[channel] = new();
                for (var date = startDate; date <= totalsDate; date = date.AddDays(1))
                {
                    data[channel][date] = _forecastData.Spots.ToDictionary(spot => spot, spot => new SpotGoals());
                    dayPartData[channel][date] = _forecastData.Spots.ToDictionary(spot => spot, spot => new Dictionary<DayPartDTO, SpotGoals>());
                }
            }

            foreach (var channel in _selectedChannels)
            {
                for (var date = startDate; date < totalsDate; date = date.AddDays(1))
                {
                    foreach (var spot in _forecastData.Spots)
                    {
                        var planned = Get(_planned, channel, date, spot);
                        var realized = Get(_realized, channel, date, spot);
                        foreach (var dayPart in planned.Keys.Union(realized.Keys))
                        {
                            if (_shownDpid != -2 && dayPart.dpid != _shownDpid)
                                continue;

                            var goals = GetGoalsForShowing(planned.GetValueOrDefault(dayPart) ?? new SpotGoals(),
                                                           realized.GetValueOrDefault(dayPart) ?? new SpotGoals(), date);
                            foreach (var (ch, day) in new[] { (channel, date), (channel, totalsDate), (_totalChannel, date), (_totalChannel, totalsDate) })
                            {
                                data[ch][day][spot] += goals;
                                var dayParts = dayPartData[ch][day][spot];
                                dayParts[dayPart] = dayParts.TryGetValue(dayPart, out var sum) ? sum + goals : goals;
                            }
                        }
                    }
                }
            }

            Data = data;
            DayPartData = dayPartData;
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        private SpotGoals GetGoalsForShowing(SpotGoals planned, SpotGoals realized, DateOnly date)
        {
            // Realizations exist only up to the separation date, so the plan is compared with
            // them only up to there.
            var plannedToDate = date <= SeparationDate ? planned : new SpotGoals();
            switch (Mode)
            {
                case "realized": return realized;
                case "difference": return realized + Negate(plannedToDate);
                case "togo": return planned + Negate(realized);
                case "realizedplanned": return WithPlanned(realized, plannedToDate);
                case "differenceapproved": return WithPlanned(realized + Negate(plannedToDate), plannedToDate);
                default: return planned;
            }
        }

        // One airing: GRP is the program's rating of the target, EqGRP the same for a 30-second spot.
        private static SpotGoals Airing(decimal amr1, decimal amr2, decimal amr3, decimal amrSale, decimal price, int spotLength)
        {
            decimal eq = spotLength / 30m;
            return new SpotGoals
            {
                Insertations = 1, Budget = price,
                Grp = amr1, Grp2 = amr2, Grp3 = amr3, GrpSale = amrSale,
                EqGrp1 = amr1 * eq, EqGrp2 = amr2 * eq, EqGrp3 = amr3 * eq, EqGrpSale = amrSale * eq
            };
        }

        private static SpotGoals Negate(SpotGoals g) => new SpotGoals
        {
            Insertations = -g.Insertations, Budget = -g.Budget,
            Grp = -g.Grp, Grp2 = -g.Grp2, Grp3 = -g.Grp3, GrpSale = -g.GrpSale,
            EqGrp1 = -g.EqGrp1, EqGrp2 = -g.EqGrp2, EqGrp3 = -g.EqGrp3, EqGrpSale = -g.EqGrpSale
        };

        private static SpotGoals WithPlanned(SpotGoals shown, SpotGoals planned) => shown + new SpotGoals
        {
            InsertationsP = planned.Insertations, BudgetP = planned.Budget,
            GrpP = planned.Grp, Grp2P = planned.Grp2, Grp3P = planned.Grp3, GrpSaleP = planned.GrpSale,
            EqGrp1P = planned.EqGrp1, EqGrp2P = planned.EqGrp2, EqGrp3P = planned.EqGrp3, EqGrpSaleP = planned.EqGrpSale
        };

        private SpotDTO? GetSpot(char spotcode)
        {
            return _forecastData.Spots.FirstOrDefault(spot => spot.spotcode.Trim().Length > 0 && spot.spotcode.Trim()[0] == spotcode);
        }

        // The client day part holding the time, else the empty day part.
        private DayPartDTO GetClientDayPart(string? time)
        {
            return _forecastData.GetDayPart(time) ?? _forecastData.EmptyDayPart;
        }

        private static void Add(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> goals,
                                ChannelDTO channel, DateOnly date, SpotDTO spot, DayPartDTO dayPart, SpotGoals airing)
        {
            var dayParts = Get(goals, channel, date, spot, true);
            dayParts[dayPart] = dayParts.TryGetValue(dayPart, out var sum) ? sum + airing : airing;
        }

        private static Dictionary<DayPartDTO, SpotGoals> Get(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>> goals,
                                                             ChannelDTO channel, DateOnly date, SpotDTO spot, bool create = false)
        {
            if (!goals.TryGetValue(channel, out var dates))
            {
                if (!create) return new();
                goals[channel] = dates = new();
            }
            if (!dates.TryGetValue(date, out var spots))
            {
                if (!create) return new();
                dates[date] = spots = new();
            }
            if (!spots.TryGetValue(spot, out var dayParts))
            {
                if (!create) return new();
                spots[spot] = dayParts = new();
            }
            return dayParts;
        }
    }
}
