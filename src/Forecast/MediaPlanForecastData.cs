using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.DPTimeDTO;
using Database.DTOs.GoalsDTO;
using Database.DTOs.SpotDTO;
using Database.DTOs.TargetDTO;

namespace CampaignEditor
{
    /// <summary>
    /// The data a campaign's forecast works on, loaded once by the Campaign window and handed to
    /// the tools (AutoPoke, AutoFillV2, report grids, zero-majority editor).
    /// </summary>
    public class MediaPlanForecastData
    {
        public const int DefaultZeroMajorityPercent = 70;

        public CampaignDTO Campaign { get; set; } = new CampaignDTO();
        public GoalsDTO Goals { get; set; } = new GoalsDTO();
        public List<ChannelDTO> Channels { get; set; } = new List<ChannelDTO>();
        public List<SpotDTO> Spots { get; set; } = new List<SpotDTO>();
        public List<TargetDTO> Targets { get; set; } = new List<TargetDTO>();
        public Dictionary<DayPartDTO, List<DPTimeDTO>> DayPartsDict { get; set; } = new Dictionary<DayPartDTO, List<DPTimeDTO>>();
        // Every channel the plans may name, by chid (the campaign's channels are a subset).
        public Dictionary<int, ChannelDTO> ChidChannelDict { get; set; } = new Dictionary<int, ChannelDTO>();
        // The global channel group of each grouped channel, by chid.
        public Dictionary<int, ChannelGroupDTO> ChidGlobalCHGroupDict { get; set; } = new Dictionary<int, ChannelGroupDTO>();
        // The campaign's stored zero-majority percentages, by chid.
        public Dictionary<int, int> ChidZeroMajorityDict { get; set; } = new Dictionary<int, int>();

        // Stands for "no day part" (dpid -1) wherever a plan has none.
        public DayPartDTO EmptyDayPart { get; } = new DayPartDTO(-1, 0, "", "1234567", true);

        // The group of channels that belong to no global group.
        private readonly ChannelGroupDTO _noGroup = new ChannelGroupDTO { chgrid = -1, chgrname = "Other" };

        public ChannelGroupDTO GetChannelGroup(ChannelDTO channel)
        {
            return ChidGlobalCHGroupDict.TryGetValue(channel.chid, out var group) ? group : _noGroup;
        }

        /// <summary>
        /// The first day part with a time range holding the time ("HH:mm" text compared as in
        /// BlockTimeToDayPartConverter, both ends included), or null.
        /// </summary>
        public DayPartDTO? GetDayPart(string? time)
        {
            if (string.IsNullOrWhiteSpace(time))
                return null;
            time = time.Trim();
            return DayPartsDict.FirstOrDefault(kv => kv.Value.Any(t => string.Compare(t.stime, time) <= 0 && string.Compare(t.etime, time) >= 0)).Key;
        }

        public int GetZeroMajorityPercent(int chid)
        {
            return ChidZeroMajorityDict.TryGetValue(chid, out var percent) ? percent : DefaultZeroMajorityPercent;
        }

        /// <summary>
        /// Channels of one non-national group are linked: they are sold together, so a spot placed
        /// on one is also placed on the others.
        /// </summary>
        public IEnumerable<int> GetLinkedChids(int chid)
        {
            if (!ChidGlobalCHGroupDict.TryGetValue(chid, out var group) || group.IsNational)
                return Enumerable.Empty<int>();

            return ChidGlobalCHGroupDict
                .Where(kv => kv.Key != chid && kv.Value.chgrid == group.chgrid)
                .Select(kv => kv.Key)
                .ToList();
        }

        public bool IsChannelLinked(int chid)
        {
            return GetLinkedChids(chid).Any();
        }
    }
}
