/*
 * Loads one version of a campaign's media plans and shows it in a MediaPlanGrid. The plans become
 * tuples holding one term slot per campaign day. The lookups the grid reads (spots, channels,
 * channel groups, zero-majority confidences, goals, targets and day parts) go into the shared
 * ForecastData. Initialize must run first, because it sets ForecastData.Campaign, which every
 * loader reads. Day parts must be loaded before ShowVersion, because LoadTuples takes each plan's
 * day part from them. The change handlers reload only the affected piece, then either refresh the
 * grid or rebuild the current Version through ShowVersion.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Helpers;
using CampaignEditor.UserControls.ForecastGrids;
using Database.DTOs.CampaignDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.GoalsDTO;
using Database.DTOs.PricelistDTO;
using Database.Entities;
using Database.Repositories;
using Database.Results;
using System.Windows.Controls;

namespace CampaignEditor
{
    /// <summary>
    /// The forecast part of a campaign: loads one version's media plans with everything they are
    /// read with (MediaPlanForecastData), shows them in a MediaPlanGrid and follows the changes
    /// CampaignEventLinker reports.
    /// </summary>
    public class CampaignForecast
    {
        private readonly IMediaPlanRepository _mediaPlanRepository;
        private readonly IMediaPlanTermRepository _mediaPlanTermRepository;
        private readonly ISpotRepository _spotRepository;
        private readonly IDayPartRepository _dayPartRepository;
        private readonly IDPTimeRepository _dpTimeRepository;
        private readonly ITargetCmpRepository _targetCmpRepository;
        private readonly IGoalsRepository _goalsRepository;
        private readonly IChannelRepository _channelRepository;
        private readonly IChannelGroupChannelRepository _channelGroupChannelRepository;
        private readonly CmpChnController _cmpChnController;
        /// <summary>
        /// Remembered so the overload with no argument can put the grid back later; it stays null
        /// until a presenter is passed in.
        /// </summary>
        private ContentPresenter? _presenter;
        /// <summary>
        /// Set once in Initialize and passed to every MediaPlanGrid.Initialize call that
        /// ShowVersion makes.
        /// </summary>
        private bool _isReadOnly;

        /// <summary>
        /// One instance for this object's whole life, and the loaders replace its properties rather
        /// than the object, so every holder of this reference sees the reloaded data.
        /// </summary>
        public MediaPlanForecastData ForecastData { get; } = new MediaPlanForecastData();
        /// <summary>
        /// Refilled with ReplaceRange, so the same collection instance survives version switches
        /// and reloads.
        /// </summary>
        public ObservableRangeCollection<MediaPlanTuple> MediaPlanTuples { get; } = new ObservableRangeCollection<MediaPlanTuple>();
        public MediaPlanConverter MpConverter { get; } = new MediaPlanConverter();
        public MediaPlanGrid MediaPlanGrid { get; } = new MediaPlanGrid();
        /// <summary>
        /// The version shown last; the date, time and channel handlers rebuild this one.
        /// </summary>
        public int Version { get; private set; }

        public CampaignForecast(IMediaPlanRepository mediaPlanRepository, IMediaPlanTermRepository mediaPlanTermRepository,
            ISpotRepository spotRepository, IDayPartRepository dayPartRepository, IDPTimeRepository dpTimeRepository,
            ITargetCmpRepository targetCmpRepository, IGoalsRepository goalsRepository, IChannelRepository channelRepository,
            IChannelGroupChannelRepository channelGroupChannelRepository, ICmpChnConfidenceRepository cmpChnConfidenceRepository)
        {
            _mediaPlanRepository = mediaPlanRepository;
            _mediaPlanTermRepository = mediaPlanTermRepository;
            _spotRepository = spotRepository;
            _dayPartRepository = dayPartRepository;
            _dpTimeRepository = dpTimeRepository;
            _targetCmpRepository = targetCmpRepository;
            _goalsRepository = goalsRepository;
            _channelRepository = channelRepository;
            _channelGroupChannelRepository = channelGroupChannelRepository;
            // The confidence repository is reached only through this controller, which Initialize
            // uses for the zero-majority map.
            _cmpChnController = new CmpChnController(cmpChnConfidenceRepository);
        }

        /// <summary>
        /// The order matters: Campaign is set before any loader reads it, and LoadDayParts runs
        /// before ShowVersion so each plan can get its day part.
        /// </summary>
        public async Task Initialize(CampaignDTO campaign, int version, bool isReadOnly)
        {
            _isReadOnly = isReadOnly;
            ForecastData.Campaign = campaign;
            ForecastData.Spots = (await _spotRepository.GetSpotsByCmpid(campaign.cmpid)).ToList();
            // ToDictionary throws if two channels share a chid.
            ForecastData.ChidChannelDict = (await _channelRepository.GetAllChannels()).ToDictionary(channel => channel.chid);
            ForecastData.ChidGlobalCHGroupDict = await _channelGroupChannelRepository.GetChannelGroupsByChid();
            // Only channels with a stored confidence get an entry; GetZeroMajorityPercent falls
            // back to DefaultZeroMajorityPercent for the others.
            ForecastData.ChidZeroMajorityDict = (await _cmpChnController.GetAllCmpChnConfidences(campaign.cmpid))
                .ToDictionary(confidence => confidence.chid, confidence => confidence.confidence);
            await GoalsChanged();
            await TargetsChanged();
            await LoadDayParts();
            await ShowVersion(version);
        }

        /// <summary>
        /// Loads and shows another version of the campaign's media plans.
        /// </summary>
        public async Task ShowVersion(int version)
        {
            // Set before loading, so the later handlers rebuild this same version.
            Version = version;
            MediaPlanTuples.ReplaceRange(await LoadTuples(version));
            // Channels is narrowed to the channels that have at least one plan in this version; a
            // chid missing from ChidChannelDict adds no channel.
            var chids = MediaPlanTuples.Select(tuple => tuple.MediaPlan.chid).ToHashSet();
            ForecastData.Channels = ForecastData.ChidChannelDict.Values.Where(channel => chids.Contains(channel.chid)).ToList();
            // The grid is initialized again on every call, so it always reflects the current
            // tuples, channels and read-only flag.
            MediaPlanGrid.Initialize(ForecastData, MediaPlanTuples, _isReadOnly);
        }

        /// <summary>
        /// The programs of one version with their terms: Terms[i] is the term of campaign day i,
        /// or null when the program has none that day.
        /// </summary>
        public async Task<List<MediaPlanTuple>> LoadTuples(int version)
        {
            var cmpid = ForecastData.Campaign.cmpid;
            var startDate = TimeFormat.YMDStringToDateOnly(ForecastData.Campaign.cmpsdate);
            // Both ends count: with a start DayNumber of 100 and an end of 106, days is 106 - 100
            // + 1 = 7.
            int days = TimeFormat.YMDStringToDateOnly(ForecastData.Campaign.cmpedate).DayNumber - startDate.DayNumber + 1;
            // With a lookup, a plan that has no terms yields an empty sequence rather than a
            // missing key.
            var termsByXmpid = (await _mediaPlanTermRepository.GetAllMediaPlanTermsByCmpid(cmpid, version)).ToLookup(term => term.Xmpid);

            var tuples = new List<MediaPlanTuple>();
            foreach (var mediaPlan in await _mediaPlanRepository.GetAllMediaPlansByCmpid(cmpid, version))
            {
                // DayPart stays null when the block time is blank or falls inside no day part.
                mediaPlan.DayPart = ForecastData.GetDayPart(mediaPlan.Blocktime);
                // One slot per campaign day, each left null until a term fills it.
                var terms = new MediaPlanTerm?[days];
                foreach (var term in termsByXmpid[mediaPlan.xmpid])
                {
                    // For example, with a start day of 100, a term on day 103 goes to slot 3.
                    // Terms dated outside the campaign are dropped, and a later term on the same
                    // day overwrites an earlier one.
                    int index = term.Date.DayNumber - startDate.DayNumber;
                    if (index >= 0 && index < days)
                        terms[index] = term;
                }
                tuples.Add(new MediaPlanTuple(mediaPlan, terms));
            }
            return tuples;
        }

        /// <summary>
        /// Maps each of the client's day parts for this medium (tv flag) to its time ranges, with
        /// one DPTime query per day part. The map is assigned only at the end, so DayPartsDict is
        /// replaced in one step.
        /// </summary>
        private async Task LoadDayParts()
        {
            var dayParts = new Dictionary<DayPartDTO, List<Database.DTOs.DPTimeDTO.DPTimeDTO>>();
            foreach (var dayPart in await _dayPartRepository.GetAllClientDayParts(ForecastData.Campaign.clid, ForecastData.Campaign.tv))
                dayParts[dayPart] = (await _dpTimeRepository.GetAllDPTimesByDPId(dayPart.dpid)).ToList();
            ForecastData.DayPartsDict = dayParts;
        }

        public async Task GoalsChanged()
        {
            // When no goals are stored, an empty GoalsDTO carrying the campaign id is used, so
            // Goals is never null after this.
            ForecastData.Goals = await _goalsRepository.GetGoalsByCmpid(ForecastData.Campaign.cmpid)
                ?? new GoalsDTO { cmpid = ForecastData.Campaign.cmpid };
        }

        public async Task TargetsChanged()
        {
            ForecastData.Targets = (await _targetCmpRepository.GetTargetsOfCampaign(ForecastData.Campaign.cmpid)).ToList();
        }

        /// <summary>
        /// The day parts in ForecastData changed: every program gets its day part again.
        /// </summary>
        public void DayPartsChanged()
        {
            // Only re-derives each DayPart from the plan's block time; the tuples are not
            // reloaded.
            foreach (var tuple in MediaPlanTuples)
                tuple.MediaPlan.DayPart = ForecastData.GetDayPart(tuple.MediaPlan.Blocktime);
            MediaPlanGrid.Refresh();
        }

        /// <summary>
        /// Prices follow the plans' price per second, so the budgets are recalculated.
        /// </summary>
        public async Task PricelistChanged(PricelistDTO pricelist, bool recalculateAmrs)
        {
            // Recomputes each plan's insertions and net price from its terms and the campaign's
            // spots before the grid is redrawn.
            foreach (var tuple in MediaPlanTuples)
                MpConverter.ComputeExtraProperties(tuple, ForecastData.Spots);
            MediaPlanGrid.Refresh();
        }

        /// <summary>
        /// A new broadcast start (end) time is refused while a program with spots has its block
        /// time before (after) it.
        /// </summary>
        public async Task<bool> CampaignStartTimeChanged(string newTime, string oldTime)
        {
            // Ordinal comparison orders fixed-width "HH:mm" text. For example, a plan at "06:30"
            // that has spots refuses a new start of "07:00". Plans with no insertions or no block
            // time never refuse.
            return !MediaPlanTuples.Any(tuple => tuple.MediaPlan.Insertations > 0 && tuple.MediaPlan.Blocktime != null
                && string.CompareOrdinal(tuple.MediaPlan.Blocktime, newTime) < 0);
        }

        public async Task<bool> CampaignEndTimeChanged(string newTime, string oldTime)
        {
            // For example, a plan at "23:00" that has spots refuses a new end of "22:00".
            return !MediaPlanTuples.Any(tuple => tuple.MediaPlan.Insertations > 0 && tuple.MediaPlan.Blocktime != null
                && string.CompareOrdinal(tuple.MediaPlan.Blocktime, newTime) > 0);
        }

        /// <summary>
        /// The campaign's dates changed: the plans are shown over the new days.
        /// </summary>
        public async Task<OperationResult> CampaignDatesChanged(DateOnly newStartDate, DateOnly newEndDate)
        {
            // Rebuilding sizes each tuple's Terms from the dates in ForecastData.Campaign, so
            // Campaign has to carry the new dates before this call.
            await ShowVersion(Version);
            return OperationResult.Ok();
        }

        public async Task CampaignTimesChanged()
        {
            await ShowVersion(Version);
        }

        /// <summary>
        /// Stores the presenter and shows the grid in it at once.
        /// </summary>
        public void SetContentPresenters(ContentPresenter presenter)
        {
            _presenter = presenter;
            SetContentPresenters();
        }

        public void SetContentPresenters()
        {
            if (_presenter != null)
                _presenter.Content = MediaPlanGrid;
        }

        /// <summary>
        /// Reloads the full channel map and the groups, then rebuilds the current version, so
        /// added, removed and changed channels all follow from the fresh data.
        /// </summary>
        public async Task ChannelsChanged(IEnumerable<int> chidsToDelete, IEnumerable<int> chidsToAdd, IEnumerable<int> chidsToUpdate)
        {
            ForecastData.ChidChannelDict = (await _channelRepository.GetAllChannels()).ToDictionary(channel => channel.chid);
            ForecastData.ChidGlobalCHGroupDict = await _channelGroupChannelRepository.GetChannelGroupsByChid();
            await ShowVersion(Version);
        }
    }
}
