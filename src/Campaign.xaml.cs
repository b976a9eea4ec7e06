/*
 * Hosts one campaign. Initialize loads the forecast of the latest version, wires the channel
 * lists, the validation and the validation's report figures into EventLinker, loads the version
 * list and opens a user session. The channel selection sets SelectedChannels, which filters the
 * plan grid and is what the tools work on. Edits collect in _changedTerms and _changedTuples until
 * SaveAsync writes them. Switching versions, reloading and closing a writable window all ask first
 * when changes are pending, and the session row is deleted once the window has closed.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Helpers;
using CampaignEditor.UserControls;
using CampaignEditor.UserControls.ForecastGrids;
using CampaignEditor.Workspace;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.CmpVersionsDTO;
using Database.DTOs.UserSessionDTO;
using Database.Entities;
using CampaignEditor.Repositories;
using Database.Repositories;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CampaignEditor
{
    /// <summary>
    /// One campaign: its media plans of one forecast version, its versions and the tools joined to
    /// it (each area adds its menu item here and its handlers in Campaign.Area.cs). Read-only for
    /// users with access level 2 to the client.
    /// </summary>
    public partial class Campaign : Window
    {
        private readonly CmpVersionsController _cmpVersionsController;
        private readonly UserSessionController _userSessionController;
        private readonly IMediaPlanRepository _mediaPlanRepository;
        private readonly IMediaPlanTermRepository _mediaPlanTermRepository;
        private readonly IMediaPlanRealizedRepository _mediaPlanRealizedRepository;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// The pending edits are HashSets, so a term or plan edited twice is written only once.
        /// HasUnsavedChanges reads both sets.
        /// </summary>
        private readonly HashSet<MediaPlanTerm> _changedTerms = new HashSet<MediaPlanTerm>();
        private readonly HashSet<MediaPlanTuple> _changedTuples = new HashSet<MediaPlanTuple>();
        private List<CmpVersionsDTO> _versions = new List<CmpVersionsDTO>();
        private UserSessionDTO? _session;
        /// <summary>
        /// While this flag is set, cbVersion_SelectionChanged ignores index changes that the code
        /// itself makes.
        /// </summary>
        private bool _showingVersion;

        public CampaignDTO CurrentCampaign { get; private set; } = new CampaignDTO();
        public bool IsReadOnly { get; private set; }
        public CampaignForecast Forecast { get; }
        public CampaignValidation? Validation { get; private set; }
        public CampaignEventLinker EventLinker { get; } = new CampaignEventLinker();
        public MediaPlanForecastData ForecastData => Forecast.ForecastData;
        public ObservableRangeCollection<MediaPlanTuple> MediaPlanTuples => Forecast.MediaPlanTuples;
        public MediaPlanConverter MpConverter => Forecast.MpConverter;
        public MediaPlanGrid MediaPlanGrid => Forecast.MediaPlanGrid;
        // The tuples of the latest sent version (the shown ones when that version is shown).
        public ObservableRangeCollection<MediaPlanTuple>? LatestSentTuples { get; private set; }
        public bool HasUnsavedChanges => _changedTerms.Count > 0 || _changedTuples.Count > 0;

        // The selection the joined tools work on.
        public List<ChannelDTO> SelectedChannels { get; private set; } = new List<ChannelDTO>();
        /// <summary>
        /// VisibleTuples builds a new list on each read, following the current channel selection.
        /// </summary>
        public List<MediaPlanTuple> VisibleTuples => MediaPlanTuples.Where(IsShown).ToList();
        public IEnumerable<MediaPlanTuple> SelectedTuples => MediaPlanGrid.SelectedTuples;
        public IEnumerable<MediaPlanTerm> SelectedTerms => MediaPlanGrid.SelectedTerms;

        /// <summary>
        /// Most repositories are only passed on to CampaignForecast. The window keeps the ones it
        /// needs itself: plans and terms for saving, realizations for the validation and users for
        /// the session names.
        /// </summary>
        public Campaign(IMediaPlanRepository mediaPlanRepository, IMediaPlanTermRepository mediaPlanTermRepository,
            ISpotRepository spotRepository, IDayPartRepository dayPartRepository, IDPTimeRepository dpTimeRepository,
            ITargetCmpRepository targetCmpRepository, IGoalsRepository goalsRepository, IChannelRepository channelRepository,
            IChannelGroupChannelRepository channelGroupChannelRepository, ICmpChnConfidenceRepository cmpChnConfidenceRepository, IMediaPlanRealizedRepository mediaPlanRealizedRepository,
            ICmpVersionsRepository cmpVersionsRepository, IUserSessionRepository userSessionRepository, IUserRepository userRepository)
        {
            _mediaPlanRepository = mediaPlanRepository;
            _mediaPlanTermRepository = mediaPlanTermRepository;
            _mediaPlanRealizedRepository = mediaPlanRealizedRepository;
            _userRepository = userRepository;
            _cmpVersionsController = new CmpVersionsController(cmpVersionsRepository);
            _userSessionController = new UserSessionController(userSessionRepository);
            Forecast = new CampaignForecast(mediaPlanRepository, mediaPlanTermRepository, spotRepository, dayPartRepository,
                dpTimeRepository, targetCmpRepository, goalsRepository, channelRepository, channelGroupChannelRepository, cmpChnConfidenceRepository);
            InitializeComponent();
        }

        public async Task Initialize(CampaignDTO campaign, bool isReadOnly)
        {
            CurrentCampaign = campaign;
            IsReadOnly = isReadOnly;
            Title = campaign.cmpname.Trim() + (isReadOnly ? " (read only)" : "");
            // A read-only window cannot save, edit notes, approve or mark a version as sent; the
            // tools check IsReadOnly themselves.
            miSave.IsEnabled = miNotes.IsEnabled = miApprove.IsEnabled = miSent.IsEnabled = !isReadOnly;

            // A campaign without versions gets its first one, which its media plans carry by default.
            var version = await _cmpVersionsController.GetLatestVersion(campaign.cmpid);
            // A read-only window creates no version, so without versions it shows version 1, which
            // does not exist in the version list.
            if (version == null && !isReadOnly)
                await _cmpVersionsController.CreateCmpVersions(campaign.cmpid, 1, false, false);

            await Forecast.Initialize(campaign, version ?? 1, isReadOnly);
            Forecast.SetContentPresenters(cpForecast);
            // Terms edited in the grid follow the same path as those changed by the tools.
            MediaPlanGrid.TermChanged += (_, e) => TermsChanged(new[] { e.Term });
            // The filter reads SelectedChannels each time it is evaluated, which hides the plans
            // of unselected channels.
            CollectionViewSource.GetDefaultView(MediaPlanTuples).Filter = item => IsShown((MediaPlanTuple)item);

            // The selection handlers of the window come first: the others read SelectedChannels.
            lvChannelsItem.LvChannels.DisplayMemberPath = "chname";
            lvChannelsItem.LvGroups.DisplayMemberPath = "chgrname";
            lvChannelsItem.LvChannels.SelectionChanged += LvChannels_SelectionChanged;
            lvChannelsItem.LvGroups.SelectionChanged += LvGroups_SelectionChanged;

            Validation = new CampaignValidation(_mediaPlanRealizedRepository, ForecastData, cpValidation);
            EventLinker.AddForecast(Forecast);
            // The validation reports' figures are registered before the validation, which then
            // follows the channel selection through them.
            EventLinker.AddGridsManipulation(InitializeReports(rgValidation));
            EventLinker.AddValidation(Validation);
            EventLinker.SetValidationPresenters();

            // Selecting all channels raises the selection handlers, so SelectedChannels, the grid
            // and the report figures all start with every channel.
            InitializeChannels();

            await LoadVersions();
            await EventLinker.ActivityChanged();
            await StartSession();
        }

        private async Task StartSession()
        {
            // A session is keyed by user and campaign.
            _session = new UserSessionDTO(MainWindow.user.usrid, CurrentCampaign.cmpid);
            // A session left by a program that ended without closing the window is replaced.
            await _userSessionController.DeleteUserSession(_session);
            await _userSessionController.CreateUserSession(_session);
            var others = new List<string>();
            // User ids come back as strings. Your own id is skipped, and an id that is not
            // numeric, or that names no known user, is shown as it is.
            foreach (var usrid in await _userSessionController.GetUsersInSessionForCampaign(CurrentCampaign.cmpid))
            {
                if (usrid == MainWindow.user.usrid.ToString())
                    continue;
                var user = int.TryParse(usrid, out var id) ? await _userRepository.GetUserById(id) : null;
                others.Add(user?.usrname.Trim() ?? usrid);
            }
            if (others.Count > 0)
            {
                tbStatus.Text = "Also open by: " + string.Join(", ", others);
                MessageBox.Show($"This campaign is also open by: {string.Join(", ", others)}.", "Campaign", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #region Versions
        private async Task LoadVersions()
        {
            // The versions are sorted in ascending order, so LastOrDefault gives the highest
            // version for the latest, approved and sent values.
            _versions = (await _cmpVersionsController.GetCampaignVersions(CurrentCampaign.cmpid)).OrderBy(v => v.version).ToList();
            // The flag stays raised while ItemsSource and SelectedIndex are replaced, so these
            // changes do not count as a user switching versions.
            _showingVersion = true;
            cbVersion.ItemsSource = _versions.Select(v => $"Version {v.version}" + (v.isApproved ? ", approved" : "") + (v.isSent ? ", sent" : "")).ToList();
            // When the shown version is not in the list, FindIndex returns -1 and the combo box is
            // left without a selection.
            cbVersion.SelectedIndex = _versions.FindIndex(v => v.version == Forecast.Version);
            _showingVersion = false;

            var approved = _versions.LastOrDefault(v => v.isApproved)?.version;
            var sent = SentVersion;
            // For example, three versions with the second one approved give "Latest: 3   Approved:
            // 2   Sent: -".
            tbVersionInfo.Text = $"Latest: {_versions.LastOrDefault()?.version}   Approved: {approved?.ToString() ?? "-"}   Sent: {sent?.ToString() ?? "-"}";

            // Until a version is sent the shown plan is the one planned.
            LatestSentTuples = sent == null || sent == Forecast.Version
                ? MediaPlanTuples
                : new ObservableRangeCollection<MediaPlanTuple>(await Forecast.LoadTuples(sent.Value));
            // The grid has nothing to compare against until a version is sent.
            MediaPlanGrid.ComparedTuples = sent == null ? null : LatestSentTuples;
            await EventLinker.UpdateLatestPlanned(LatestSentTuples);
        }

        private CmpVersionsDTO? ShownVersion => _versions.FirstOrDefault(v => v.version == Forecast.Version);
        /// <summary>
        /// SentVersion is the highest version marked as sent, or null when none is.
        /// </summary>
        private int? SentVersion => _versions.LastOrDefault(v => v.isSent)?.version;

        private async void cbVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This skips changes made by the code, a cleared selection and picking the version
            // already shown.
            if (_showingVersion || cbVersion.SelectedIndex < 0 || _versions[cbVersion.SelectedIndex].version == Forecast.Version)
                return;
            // When the user cancels, the combo box is reset to the shown version and nothing is
            // loaded.
            if (HasUnsavedChanges && !await AskToSave())
            {
                _showingVersion = true;
                cbVersion.SelectedIndex = _versions.FindIndex(v => v.version == Forecast.Version);
                _showingVersion = false;
                return;
            }
            // The pending sets are cleared so that edits the user chose to discard are not saved
            // later with another version.
            _changedTerms.Clear();
            _changedTuples.Clear();
            await Forecast.ShowVersion(_versions[cbVersion.SelectedIndex].version);
            // The channel lists are rebuilt from the newly loaded forecast data, and every channel
            // is selected again.
            InitializeChannels();
            // LoadVersions runs after the switch, so the comparison and the sent plans are worked
            // out against the new shown version.
            await LoadVersions();
        }

        private async void miNotes_Click(object sender, RoutedEventArgs e)
        {
            // ShownVersion is null when the shown version is not stored, for example version 1 of
            // a read-only campaign without versions.
            var version = ShownVersion;
            if (version == null)
                return;
            var notes = new NotesWindow();
            notes.Initialize(version.notes);
            DialogHelper.ShowDialog(notes, this);
            if (!notes.IsSaved)
                return;
            version.notes = notes.Text;
            await _cmpVersionsController.UpdateCmpVersions(version);
        }

        private async void miApprove_Click(object sender, RoutedEventArgs e)
        {
            var version = ShownVersion;
            // Approval is set only once; this code never clears it.
            if (version == null || version.isApproved)
                return;
            version.isApproved = true;
            await _cmpVersionsController.UpdateCmpVersions(version);
            // Reloading the versions updates the combo box text and the version summary line.
            await LoadVersions();
        }

        private async void miSent_Click(object sender, RoutedEventArgs e)
        {
            var version = ShownVersion;
            if (version == null || version.isSent)
                return;
            // Marking a version as sent makes it the highest sent version, so the LoadVersions
            // call below makes it the comparison base for the grid and the validation.
            version.isSent = true;
            await _cmpVersionsController.UpdateCmpVersions(version);
            await LoadVersions();
        }
        #endregion

        #region Channels
        private void InitializeChannels()
        {
            lvChannelsItem.LvChannels.ItemsSource = ForecastData.Channels;
            // Each channel's group appears once, sorted by its trimmed name.
            lvChannelsItem.LvGroups.ItemsSource = ForecastData.Channels.Select(ForecastData.GetChannelGroup).Distinct()
                .OrderBy(group => group.chgrname.Trim()).ToList();
            lvChannelsItem.LvChannels.SelectAll();
        }

        /// <summary>
        /// IsShown scans SelectedChannels for each plan.
        /// </summary>
        private bool IsShown(MediaPlanTuple tuple) => SelectedChannels.Any(channel => channel.chid == tuple.MediaPlan.chid);

        private void LvChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedChannels = lvChannelsItem.LvChannels.SelectedItems.OfType<ChannelDTO>().ToList();
            MediaPlanGrid.Refresh();
        }

        private void LvGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var groups = lvChannelsItem.LvGroups.SelectedItems.OfType<ChannelGroupDTO>().ToHashSet();
            // Selecting groups replaces the channel selection rather than narrowing it, and the
            // channel list's own selection is not changed to match.
            SelectedChannels = ForecastData.Channels.Where(channel => groups.Contains(ForecastData.GetChannelGroup(channel))).ToList();
            MediaPlanGrid.Refresh();
        }
        #endregion

        #region Editing and saving
        /// <summary>
        /// Tools that change terms (spot codes) report them here: their plans are recalculated and
        /// the changes wait for Save.
        /// </summary>
        public void TermsChanged(IEnumerable<MediaPlanTerm> terms)
        {
            foreach (var term in terms)
            {
                // A term is matched to its plan by xmpid. Terms whose plan is not loaded are
                // skipped and are never queued for saving.
                var tuple = MediaPlanTuples.FirstOrDefault(t => t.MediaPlan.xmpid == term.Xmpid);
                if (tuple == null)
                    continue;
                MpConverter.ComputeExtraProperties(tuple, ForecastData.Spots);
                _changedTerms.Add(term);
                _changedTuples.Add(tuple);
            }
            MediaPlanGrid.Refresh();
        }

        public async Task SaveAsync()
        {
            if (IsReadOnly)
                return;
            // The loops run over copies, so items can be removed while iterating. Each item is
            // removed only after its update has completed, so when an update throws, that item and
            // the rest stay pending.
            foreach (var term in _changedTerms.ToList())
            {
                await _mediaPlanTermRepository.UpdateMediaPlanTerm(term);
                _changedTerms.Remove(term);
            }
            foreach (var tuple in _changedTuples.ToList())
            {
                await _mediaPlanRepository.UpdateMediaPlan(tuple.MediaPlan);
                _changedTuples.Remove(tuple);
            }
            // The workspace, when one is open, refreshes its view of this campaign after the save.
            if (ClientsWorkspace.Current != null)
                await ClientsWorkspace.Current.RefreshCampaignAsync(CurrentCampaign);
        }

        // Saves when the user says so; false when the user cancels.
        private async Task<bool> AskToSave()
        {
            // Yes saves and No discards; both return true. Cancel returns false, and the caller
            // then keeps the pending changes.
            var answer = MessageBox.Show("Save the changes?", CurrentCampaign.cmpname.Trim(), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
                return false;
            if (answer == MessageBoxResult.Yes)
                await SaveAsync();
            return true;
        }

        private async void miSave_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync();
        }

        private async void miReload_Click(object sender, RoutedEventArgs e)
        {
            if (HasUnsavedChanges && !await AskToSave())
                return;
            _changedTerms.Clear();
            _changedTuples.Clear();
            // Reloading shows the same version again, read anew from the database.
            await Forecast.ShowVersion(Forecast.Version);
            InitializeChannels();
            await LoadVersions();
            await EventLinker.RefreshValidation();
        }
        #endregion

        private void miClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (IsReadOnly || !HasUnsavedChanges)
                return;
            // Closing is cancelled before the first await, because the event cannot wait for the
            // question. Once the user answers, the sets are cleared so that the second Close
            // passes the check above.
            e.Cancel = true;
            if (await AskToSave())
            {
                _changedTerms.Clear();
                _changedTuples.Clear();
                Close();
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            if (_session != null)
                _ = _userSessionController.DeleteUserSession(_session);
        }
    }
}
