/*
 * Shows the signed-in user's clients and their campaigns in a filterable tree, offers actions on
 * the selected row, and keeps one window per opened campaign. ReloadAsync fetches memberships,
 * clients, users and campaigns into _allClients. ApplyFilters then builds fresh wrapper copies of
 * that list into _visibleClients and the tree, restoring selection and expansion by id. Every load
 * and action goes through RunAsync, which allows one operation at a time and turns exceptions into
 * status text. Control events are attached only after the first load, and _changingFilters mutes
 * them while code sets the controls itself.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Helpers;
using CampaignEditor.Main_Dialogs;
using CampaignEditor.Repositories;
using CampaignEditor.UserControls.Workspace;
using CampaignEditor.Workspace;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ClientDTO;
using Database.DTOs.UserClients;
using Database.Repositories;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CampaignEditor.Workspace
{
    /// <summary>
    /// Client and campaign browser.
    /// </summary>
    public partial class ClientsWorkspace : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private readonly IServiceProvider _services;
        private readonly ClientController _clients;
        private readonly CampaignController _campaigns;
        private readonly UserController _users;
        private readonly UserClientsController _memberships;
        private readonly UsrCmpPermissionsController _permissions;
        private readonly IDatabaseFunctionsRepository _databaseFunctions;
        /// <summary>
        /// Campaign windows currently shown, keyed by campaign id. OpenCampaignAsync adds entries
        /// and each window's Closed event removes them; cancel, restore and delete refuse to run
        /// while an entry exists.
        /// </summary>
        private readonly Dictionary<int, Campaign> _openCampaigns = new();
        /// <summary>
        /// Debounces search typing: each keystroke restarts the 250 ms interval, so ApplyFilters
        /// runs once typing pauses.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// Unfiltered result of the last ReloadAsync; ApplyFilters reads it to build wrappers but
        /// does not change the list.
        /// </summary>
        private List<WorkspaceClient> _allClients = new();
        /// <summary>
        /// Filtered copies bound to the tree; the next ApplyFilters reads their IsExpanded values
        /// to keep expansion by client id.
        /// </summary>
        private List<WorkspaceClient> _visibleClients = new();
        private WorkspaceClient? _selectedClient;
        private WorkspaceCampaign? _selectedCampaign;
        /// <summary>
        /// Loaded can fire again when a window is re-shown, so this makes the first load and event
        /// wiring happen once.
        /// </summary>
        private bool _started;
        private bool _eventsAttached;
        /// <summary>
        /// While true, filter and search handlers ignore events caused by code setting the
        /// controls, so those changes trigger no extra filter pass or reload.
        /// </summary>
        private bool _changingFilters;
        private bool _busy;
        private bool _dataLoaded;
        private bool _closed;
        /// <summary>
        /// Set by RefreshCampaignAsync during a busy operation; RunAsync reloads after that
        /// operation when it sees the flag.
        /// </summary>
        private bool _refreshRequested;
        private string _statusText = "Loading clients...";

        /// <summary>
        /// Set on first load and cleared on close only if it still points to this instance.
        /// </summary>
        public static ClientsWorkspace? Current { get; private set; }
        /// <summary>
        /// A negative user level marks the main administrator and zero or below any administrator,
        /// so -1 passes both checks and 0 only IsAdministrator.
        /// </summary>
        public bool IsMainAdministrator => MainWindow.user.usrlevel < 0;
        public bool IsAdministrator => MainWindow.user.usrlevel <= 0;
        public bool IsBusy => _busy;
        public bool IsReady => _dataLoaded && !_busy && !_closed;
        public bool CanRefresh => !_busy && !_closed;
        public bool IsEmpty => _dataLoaded && _visibleClients.Count == 0;
        public string SignedInText => $"Signed in as {MainWindow.user.usrname.Trim()}";
        public string StatusText => _statusText;

        /// <summary>
        /// Client access levels follow NormalizeLevel, where 0 allows administration, 1 writing and
        /// 2 only reading. Each flag also requires IsReady, so all are false while loading or busy.
        /// </summary>
        public bool CanInspectClient => IsReady && _selectedClient != null;
        public bool CanWriteClient => CanInspectClient && _selectedClient!.AccessLevel <= 1;
        public bool CanAdministerClient => CanInspectClient && _selectedClient!.AccessLevel == 0;
        public bool CanOpenCampaign => CanInspectClient && _selectedCampaign != null;
        public bool CanWriteCampaign => CanOpenCampaign && _selectedClient!.AccessLevel <= 1;
        public bool CanDeleteCampaign => CanWriteCampaign && _selectedCampaign!.CanDeleteByDate;
        public string ActiveActionText => _selectedCampaign?.Campaign.active == true ? "Unmark active" : "Mark active";
        public string SelectionText
        {
            get
            {
                // A selected campaign takes precedence; Tree_SelectionChanged sets the client
                // alongside any campaign, so the null-forgiving client access holds.
                if (_selectedCampaign != null) return $"{_selectedClient!.Name} / {_selectedCampaign.Name}";
                if (_selectedClient != null) return $"{_selectedClient.Name} · {_selectedClient.PermissionText}";
                return "Select a client or campaign to see available actions.";
            }
        }

        /// <summary>
        /// Repositories are wrapped in controllers here, and the service provider is kept to create
        /// dialogs and campaign windows later. Filter control handlers are wired in AttachEvents
        /// after the first load, not here.
        /// </summary>
        public ClientsWorkspace(
            IServiceProvider services,
            IClientRepository clientRepository,
            ICampaignRepository campaignRepository,
            IUserRepository userRepository,
            IUserClientsRepository userClientsRepository,
            IUsrCmpPermissionsRepository permissionsRepository,
            IDatabaseFunctionsRepository databaseFunctionsRepository)
        {
            _services = services;
            _clients = new ClientController(clientRepository);
            _campaigns = new CampaignController(campaignRepository);
            _users = new UserController(userRepository);
            _memberships = new UserClientsController(userClientsRepository);
            _permissions = new UsrCmpPermissionsController(permissionsRepository);
            _databaseFunctions = databaseFunctionsRepository;
            InitializeComponent();
            DataContext = this;
            // A 250 ms pause after the last keystroke triggers the search filter.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchTimer.Tick += SearchTimer_Tick;
            Loaded += Workspace_Loaded;
            Closing += Workspace_Closing;
            Closed += Workspace_Closed;
        }

        private void NotifyState()
        {
            // An empty property name tells WPF bindings that every property changed, so all
            // computed flags and texts are re-read at once.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private void SetStatus(string text)
        {
            _statusText = text;
            NotifyState();
        }

        private async void Workspace_Loaded(object sender, RoutedEventArgs e)
        {
            // Guard against a repeated Loaded event starting a second initial load.
            if (_started) return;
            _started = true;
            Current = this;
            // The default since-date is set before AttachEvents, so it does not trigger a filter
            // pass of its own.
            SinceDate.SelectedDate = DateTime.Today.AddYears(-1);
            await RunAsync(ReloadAsync);
            // Handlers are attached even if the first load failed, so Refresh and the filters
            // still work afterwards.
            AttachEvents();
        }

        private void AttachEvents()
        {
            if (_eventsAttached)
                return;

            _eventsAttached = true;
            ClientSearch.TextChanged += Search_TextChanged;
            CampaignSearch.TextChanged += Search_TextChanged;
            SinceEnabled.Checked += Filter_Changed;
            SinceEnabled.Unchecked += Filter_Changed;
            ActiveOnly.Checked += Filter_Changed;
            ActiveOnly.Unchecked += Filter_Changed;
            IncludeUpcoming.Checked += Filter_Changed;
            IncludeUpcoming.Unchecked += Filter_Changed;
            IncludeFinished.Checked += Filter_Changed;
            IncludeFinished.Unchecked += Filter_Changed;
            SinceDate.SelectedDateChanged += SinceDate_Changed;
            UserFilter.SelectionChanged += UserFilter_Changed;
            HideEmptyClients.Checked += Filter_Changed;
            HideEmptyClients.Unchecked += Filter_Changed;
            ShowCancelled.Checked += Filter_Changed;
            ShowCancelled.Unchecked += Filter_Changed;
            ClientTree.SelectedItemChanged += Tree_SelectionChanged;
            // Row action controls inside the tree raise a routed event that is caught here, so one
            // handler serves every row.
            ClientTree.AddHandler(WorkspaceRowActions.ActionEvent, new EventHandler<WorkspaceRowActionEventArgs>(Row_ActionRequested));
        }

        private async Task RunAsync(Func<Task> operation)
        {
            // Calls made while another operation runs are dropped, not queued; only
            // RefreshCampaignAsync queues work, through _refreshRequested.
            if (_busy || _closed)
                return;

            _busy = true;
            // A pending search tick is cancelled so no filter pass starts mid-operation; the
            // dropped tick is not replayed afterwards.
            _searchTimer.Stop();
            NotifyState();
            try
            {
                await operation();
                // Each reload clears the flag first, so a refresh requested during that reload
                // causes one more pass instead of being lost.
                while (_refreshRequested && !_closed)
                {
                    _refreshRequested = false;
                    await ReloadAsync();
                }
            }
            catch (Exception exception)
            {
                // A queued refresh is discarded on failure, so a failing reload is not retried in
                // a loop.
                _refreshRequested = false;
                SetStatus($"The action could not finish: {exception.Message}");
            }
            finally
            {
                _busy = false;
                NotifyState();
            }
        }

        private async Task ReloadAsync()
        {
            // IsReady turns false first, so filter events arriving between the awaits are ignored.
            _dataLoaded = false;
            SetStatus("Loading clients and campaigns...");
            // The chosen user filter is remembered by id, because the filter list is rebuilt with
            // new objects below.
            var selectedUserId = (UserFilter.SelectedItem as WorkspaceUserFilter)?.UserId;
            var memberships = (await _memberships.GetAllUserClientsByUserId(MainWindow.user.usrid)).ToList();
            // A client with several membership rows keeps the highest normalized level, the most
            // restricted one. For example, rows at 0 and 5 give max(0, 2) = 2, read-only.
            var membershipMaximums = memberships
                .GroupBy(x => x.cliid)
                .ToDictionary(g => g.Key, g => g.Max(x => NormalizeLevel(x.usrlevel)));

            List<ClientDTO> clients;
            // The main administrator sees every client regardless of memberships.
            if (IsMainAdministrator)
            {
                clients = (await _clients.GetAllClients()).ToList();
            }
            else if (membershipMaximums.Count == 0)
            {
                // A user with no memberships gets an empty list without querying clients.
                clients = new List<ClientDTO>();
            }
            else
            {
                clients = (await _clients.GetAllClientsFromList(membershipMaximums.Keys)).ToList();
            }

            var userFilters = new List<WorkspaceUserFilter>
            {
                new(null, IsMainAdministrator ? "All clients" : "All my clients")
            };
            // Only administrators can filter by another user; users are sorted by name, ignoring
            // case.
            if (IsAdministrator)
                foreach (var user in (await _users.GetAllUsers()).OrderBy(x => x.usrname, StringComparer.OrdinalIgnoreCase))
                    userFilters.Add(new WorkspaceUserFilter(user.usrid, user.usrname.Trim()));
            // If the remembered user is no longer listed, the filter falls back to the first,
            // unfiltered entry.
            var selectedUser = userFilters.FirstOrDefault(x => x.UserId == selectedUserId) ?? userFilters[0];
            int? filterUserId = selectedUser.UserId;
            // A chosen user only narrows the already permitted client list to that user's clients;
            // it never widens access.
            if (filterUserId.HasValue)
            {
                var selectedUserClientIds = (await _memberships.GetAllUserClientsByUserId(filterUserId.Value))
                    .Select(x => x.cliid)
                    .ToHashSet();
                clients = clients.Where(x => selectedUserClientIds.Contains(x.clid)).ToList();
            }
            // Campaigns with special permissions: all of them for the main administrator,
            // otherwise only those granted to the current user.
            var campaignIds = IsMainAdministrator
                ? (await _permissions.GetCampaignIdsWithUsrCmpPermissions()).ToHashSet()
                : (await _permissions.GetUsrCmpPermissionsForUser(MainWindow.user.usrid)).Select(x => x.cmpid).ToHashSet();
            var all = new List<WorkspaceClient>();
            foreach (var client in clients.OrderBy(x => x.clname, StringComparer.OrdinalIgnoreCase))
            {
                // For a non-main user the lookup expects each returned client to have a membership
                // entry, since the clients were requested by those keys.
                var accessLevel = IsMainAdministrator ? 0 : membershipMaximums[client.clid];
                var workspaceClient = new WorkspaceClient(client, accessLevel);
                // Campaigns are queried client by client, one request per client.
                var campaigns = await _campaigns.GetCampaignsByClientId(client.clid);
                // Campaigns are ordered by start date, newest first, then by name ignoring case.
                foreach (var campaign in campaigns.OrderByDescending(x => x.cmpsdate).ThenBy(x => x.cmpname, StringComparer.OrdinalIgnoreCase))
                {
                    // The flag is written onto the campaign object itself, which later dialogs and
                    // windows receive.
                    campaign.hasSpecialPermissions = campaignIds.Contains(campaign.cmpid);
                    workspaceClient.Campaigns.Add(new WorkspaceCampaign(campaign, workspaceClient));
                }
                all.Add(workspaceClient);
            }
            // The window may have closed during the awaits; in that case no control is touched.
            if (_closed) return;
            // Reassigning the combo box raises SelectionChanged. The flag keeps UserFilter_Changed
            // from starting another reload.
            _changingFilters = true;
            try
            {
                UserFilter.ItemsSource = userFilters;
                UserFilter.SelectedItem = selectedUser;
            }
            finally
            {
                _changingFilters = false;
            }
            // The new data replaces the old in one step, and only then is the workspace marked
            // loaded and filtered.
            _allClients = all;
            _dataLoaded = true;
            ApplyFilters();
        }
        /// <summary>
        /// Levels 0 and 1 pass through. Any other value, negatives included, becomes 2, the lowest
        /// privilege.
        /// </summary>
        private static int NormalizeLevel(int level) => level switch { 0 => 0, 1 => 1, _ => 2 };

        /// <summary>
        /// Reads memberships live instead of using the loaded data, so a removal since the last
        /// load is caught. It throws when no row remains and returns 0 for the main administrator.
        /// </summary>
        public async Task<int> GetAccessLevelAsync(int clientId)
        {
            if (IsMainAdministrator) return 0;
            var memberships = (await _memberships.GetAllUserClientsByUserId(MainWindow.user.usrid))
                .Where(x => x.cliid == clientId)
                .ToList();
            if (memberships.Count == 0)
                throw new InvalidOperationException("You are no longer assigned to this client.");
            return memberships.Max(x => NormalizeLevel(x.usrlevel));
        }

        private async Task RequireAccessAsync(int clientId, int maximumLevel)
        {
            // maximumLevel 0 requires administration rights on the client and 1 allows writers. A
            // higher level throws, and RunAsync shows the message in the status bar.
            if (await GetAccessLevelAsync(clientId) > maximumLevel)
                throw new InvalidOperationException("Your client privileges do not allow this action.");
        }

        private void RequireAdministrator(bool mainOnly = false)
        {
            // With mainOnly, only a negative user level passes; otherwise a level of zero or below
            // passes.
            if (mainOnly ? !IsMainAdministrator : !IsAdministrator)
                throw new InvalidOperationException("Your account does not allow this action.");
        }

        private void ApplyFilters()
        {
            if (!_dataLoaded || _closed)
                return;

            var clientText = ClientSearch.Text.Trim();
            var campaignText = CampaignSearch.Text.Trim();
            // Campaign search starts at 3 characters; shorter text is ignored, while client search
            // works from the first character.
            var campaignSearch = campaignText.Length >= 3;
            var selectedClientId = _selectedClient?.Client.clid;
            var selectedCampaignId = _selectedCampaign?.Campaign.cmpid;
            // Expansion is remembered by client id because the wrappers below are new objects each
            // time.
            var oldExpansion = _visibleClients.ToDictionary(x => x.Client.clid, x => x.IsExpanded);
            var visible = new List<WorkspaceClient>();

            foreach (var source in _allClients)
            {
                // An empty search text matches every client name.
                if (!source.Name.Contains(clientText, StringComparison.OrdinalIgnoreCase))
                    continue;

                // New wrappers are built so that filtering never alters the campaign lists held in
                // _allClients.
                var client = new WorkspaceClient(source.Client, source.AccessLevel)
                {
                    IsExpanded = campaignSearch || (oldExpansion.TryGetValue(source.Client.clid, out var expanded) && expanded)
                };

                foreach (var sourceCampaign in source.Campaigns)
                {
                    // Cancelled campaigns are hidden unless ShowCancelled is checked.
                    if (sourceCampaign.Campaign.cancelled && !ShowCancelled.IsChecked.GetValueOrDefault())
                        continue;
                    var campaign = new WorkspaceCampaign(sourceCampaign.Campaign, client);
                    if (campaignSearch && !campaign.Name.Contains(campaignText, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (ActiveOnly.IsChecked.GetValueOrDefault() && !campaign.Campaign.active)
                        continue;
                    // The start must fall strictly after the since-date. With a since-date of 1
                    // March, a campaign starting 1 March is hidden and one starting 2 March stays.
                    // A campaign without a start date is hidden while this filter is on.
                    if (SinceEnabled.IsChecked.GetValueOrDefault() && SinceDate.SelectedDate.HasValue &&
                        (!campaign.StartDate.HasValue || campaign.StartDate.Value <= SinceDate.SelectedDate.Value.Date))
                        continue;
                    // Campaigns starting after today count as upcoming; one starting today is
                    // kept.
                    if (!IncludeUpcoming.IsChecked.GetValueOrDefault() && campaign.StartDate.HasValue &&
                        campaign.StartDate.Value > DateTime.Today)
                        continue;
                    // Campaigns ending before today count as finished; one ending today is kept.
                    if (!IncludeFinished.IsChecked.GetValueOrDefault() && campaign.EndDate.HasValue &&
                        campaign.EndDate.Value < DateTime.Today)
                        continue;
                    client.Campaigns.Add(campaign);
                }

                // During a campaign search, clients without a matching campaign are dropped.
                if (campaignSearch && client.Campaigns.Count == 0)
                    continue;
                // The counters describe the campaigns kept by the filters above, so a client whose
                // campaigns were all filtered out counts as empty.
                var isEmptyClient = client.NotStartedCount == 0 && client.ActiveCount == 0 &&
                    client.RecentlyFinishedCount == 0 && client.FinishedCount == 0;
                if (HideEmptyClients.IsChecked.GetValueOrDefault() && isEmptyClient)
                    continue;
                visible.Add(client);
            }

            _visibleClients = visible;
            // Selection is restored by id on the new wrappers, with the campaign taking
            // precedence. If it is gone, the old client is used, then the first visible client.
            _selectedCampaign = visible.SelectMany(x => x.Campaigns).FirstOrDefault(x => x.Campaign.cmpid == selectedCampaignId);
            _selectedClient = _selectedCampaign?.Client ?? visible.FirstOrDefault(x => x.Client.clid == selectedClientId);
            if (_selectedClient == null && visible.Count > 0)
                _selectedClient = visible[0];
            // Only one wrapper is marked selected: the campaign if one survived, else the client.
            if (_selectedCampaign != null)
                _selectedCampaign.IsSelected = true;
            else if (_selectedClient != null)
                _selectedClient.IsSelected = true;
            ClientTree.ItemsSource = visible;
            var campaignCount = visible.Sum(x => x.Campaigns.Count);
            // A hint is added only when 1 or 2 characters are typed into the campaign search.
            var suffix = campaignSearch ? "" : (campaignText.Length > 0 && campaignText.Length < 3 ? " · Type at least 3 characters to search campaigns." : "");
            SetStatus($"{visible.Count} clients · {campaignCount} campaigns{suffix}");
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing during a load or programmatic clearing does not start the timer.
            if (!IsReady || _changingFilters) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchTimer_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped so it fires once per pause, not repeatedly.
            _searchTimer.Stop();
            if (IsReady) ApplyFilters();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (IsReady && !_changingFilters) ApplyFilters();
        }

        private void SinceDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The date picker uses a different event argument type, so it forwards to the shared
            // filter handler.
            Filter_Changed(sender, e);
        }

        private async void UserFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady || _changingFilters) return;
            // The user filter narrows which clients are loaded, so it needs a full reload rather
            // than ApplyFilters.
            await RunAsync(ReloadAsync);
        }

        private void Tree_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null or unknown new value leaves the current selection unchanged.
            switch (e.NewValue)
            {
                case WorkspaceClient client:
                    _selectedClient = client;
                    _selectedCampaign = null;
                    break;
                case WorkspaceCampaign campaign:
                    _selectedClient = campaign.Client;
                    _selectedCampaign = campaign;
                    break;
                default:
                    return;
            }
            NotifyState();
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            // The action name comes from the button's Tag; buttons without a string Tag do
            // nothing.
            if (sender is not Button { Tag: string action })
                return;

            // Refresh is allowed before the first load has finished, so a failed initial load can
            // be retried.
            if (action == "Refresh")
            {
                await RunAsync(ReloadAsync);
                return;
            }
            if (!IsReady)
                return;

            if (action == "Reset")
            {
                await RunAsync(async () =>
                {
                    // The controls are reset with handlers muted so each change does not start its
                    // own filter pass. The reload afterwards applies the reset user filter.
                    _changingFilters = true;
                    try
                    {
                        ClientSearch.Clear(); CampaignSearch.Clear();
                        SinceEnabled.IsChecked = true; SinceDate.SelectedDate = DateTime.Today.AddYears(-1);
                        ActiveOnly.IsChecked = false; IncludeUpcoming.IsChecked = true;
                        IncludeFinished.IsChecked = true; HideEmptyClients.IsChecked = true; UserFilter.SelectedIndex = 0;
                        ShowCancelled.IsChecked = false;
                    }
                    finally { _changingFilters = false; }
                    await ReloadAsync();
                });
                return;
            }

            // The selection is captured now, so later tree clicks cannot change the target of the
            // running action.
            var client = _selectedClient?.Client;
            var campaign = _selectedCampaign?.Campaign;
            await RunAsync(async () =>
            {
                await ExecuteActionAsync(action, client, campaign);
                // Every action except Open reloads afterwards, including ones that returned early
                // after a declined confirmation.
                if (action != "Open") await ReloadAsync();
            });
        }

        /// <summary>
        /// Resolves dialogs and windows from the service provider; GetRequiredService throws if the
        /// type is not registered.
        /// </summary>
        private T Create<T>() where T : class => _services.GetRequiredService<T>();

        private void ShowDialog(Window dialog)
        {
            dialog.Owner = this;
            DialogHelper.ShowDialog(dialog, this);
        }

        private bool Confirm(string message)
        {
            return MessageBox.Show(message, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The first switch handles actions that need no selection. Then a client is required for
        /// client actions, and a campaign for campaign actions. Campaign changes re-read the
        /// campaign and recheck access before acting, and failures are raised as exceptions for
        /// RunAsync to report.
        /// </summary>
        private async Task ExecuteActionAsync(string action, ClientDTO? client, CampaignDTO? campaign)
        {
            switch (action)
            {
                case "NewClient":
                    RequireAdministrator();
                    ShowDialog(Create<AddClient>());
                    return;
                case "Users":
                    RequireAdministrator();
                    var users = Create<WorkspaceAllUsers>();
                    await users.Initialize();
                    ShowDialog(users);
                    return;
                case "Globals":
                    RequireAdministrator(true);
                    ShowDialog(Create<Globals>());
                    return;
                case "Password":
                    // Any signed-in user can change their own password, so no role check is made.
                    var password = Create<ChangePassword>();
                    password.Initialize(MainWindow.user);
                    ShowDialog(password);
                    return;
                case "SpecialPermissions":
                    RequireAdministrator(true);
                    var permissions = Create<SpecialPermissions>();
                    await permissions.Initialize();
                    ShowDialog(permissions);
                    return;
            }
            // Every action below needs a client, even campaign actions.
            if (client == null) throw new InvalidOperationException("Select a client.");
            if (action == "ClientUsers")
            {
                var level = await GetAccessLevelAsync(client.clid);
                var users = Create<UsersOfClient>();
                await users.Initialize(client);
                // The user list is editable only for the main administrator or an administrator
                // holding level 0 on this client.
                users.lbUsers.IsEnabled = IsMainAdministrator || (IsAdministrator && level == 0);
                ShowDialog(users); return;
            }
            if (action == "NewCampaign")
            {
                await RequireAccessAsync(client.clid, 1);
                var dialog = Create<NewCampaign>();
                await dialog.Initialize(client.clid, null, false);
                ShowDialog(dialog); return;
            }
            if (action == "RenameClient")
            {
                await RequireAccessAsync(client.clid, 0);
                var rename = Create<Rename>();
                await rename.RenameClient(client);
                ShowDialog(rename); return;
            }
            if (action == "DeleteClient")
            {
                await RequireAccessAsync(client.clid, 0);
                if (!Confirm($"Delete client \"{client.clname.Trim()}\"?")) return;
                // The campaign check runs after confirmation, against the database rather than the
                // filtered tree, so hidden or cancelled campaigns also block deletion.
                if ((await _campaigns.GetCampaignsByClientId(client.clid)).Any())
                    throw new InvalidOperationException("A client can be deleted only when it has no campaigns.");
                if (!await Create<UsersAndClients>().DeleteClient(client))
                    throw new InvalidOperationException("The client was not deleted.");
                return;
            }
            // Every action below needs a selected campaign.
            if (campaign == null) throw new InvalidOperationException("Select a campaign.");
            if (action == "Open")
            {
                await OpenCampaignAsync(campaign); return;
            }
            if (action == "CampaignPermissions")
            {
                RequireAdministrator(true);
                var dialog = Create<CampaignSpecialPermissions>();
                await dialog.Initialize(campaign);
                ShowDialog(dialog); return;
            }

            // Campaign actions need write access on the client and a fresh copy of the campaign,
            // so a stale row cannot act on a moved or deleted campaign.
            await RequireAccessAsync(client.clid, 1);
            var fresh = await _campaigns.GetCampaignById(campaign.cmpid);
            if (fresh == null || fresh.clid != client.clid)
                throw new InvalidOperationException("The campaign changed or no longer exists. Refresh the list.");

            switch (action)
            {
                case "RenameCampaign":
                    var rename = Create<Rename>(); await rename.RenameCampaign(fresh); ShowDialog(rename); break;
                case "ToggleActive":
                    // The flag is flipped from the freshly read value, not from the possibly stale
                    // row.
                    var update = new UpdateCampaignDTO(fresh) { active = !fresh.active };
                    if (!await _campaigns.UpdateCampaign(update)) throw new InvalidOperationException("The active flag was not updated.");
                    break;
                case "CancelCampaign":
                case "RestoreCampaign":
                    bool cancelled = action == "CancelCampaign";
                    // The campaign is refused while its window is open in this workspace.
                    if (_openCampaigns.ContainsKey(fresh.cmpid)) throw new InvalidOperationException("Close the campaign window before changing its cancelled state.");
                    if (!Confirm($"{(cancelled ? "Cancel" : "Restore")} campaign \"{fresh.cmpname.Trim()}\"?")) return;
                    // Re-read after confirmation, because the campaign may have changed while the
                    // question was open.
                    fresh = await _campaigns.GetCampaignById(fresh.cmpid);
                    if (fresh == null || fresh.clid != client.clid)
                        throw new InvalidOperationException("The campaign changed or no longer exists. Refresh the list.");
                    // A save happens only when the state differs, or when cancelling a
                    // still-active campaign. Cancelling an active campaign yields cancelled=true
                    // and active=false. Restoring sets cancelled=false and keeps active as stored.
                    if (fresh.cancelled != cancelled || (cancelled && fresh.active))
                    {
                        var cancelDto = new UpdateCampaignDTO(fresh) { cancelled = cancelled, active = !cancelled && fresh.active };
                        if (!await _campaigns.UpdateCampaign(cancelDto))
                            throw new InvalidOperationException("The campaign's cancelled state was not saved.");
                    }
                    break;
                case "DeleteCampaign":
                    if (!Confirm($"Delete campaign \"{fresh.cmpname.Trim()}\"?")) return;
                    fresh = await _campaigns.GetCampaignById(fresh.cmpid);
                    if (fresh == null || fresh.clid != client.clid)
                        throw new InvalidOperationException("The campaign changed or no longer exists. Refresh the list.");
                    var startDate = WorkspaceCampaign.ParseDate(fresh.cmpsdate);
                    var endDate = WorkspaceCampaign.ParseDate(fresh.cmpedate);
                    // Both dates must parse, the end must not precede the start, and the start
                    // must be after today. A campaign starting tomorrow can be deleted; one
                    // starting today cannot.
                    if (!startDate.HasValue || !endDate.HasValue || endDate.Value < startDate.Value || startDate.Value <= DateTime.Today)
                        throw new InvalidOperationException("Only campaigns that have not started can be deleted.");
                    if (_openCampaigns.ContainsKey(fresh.cmpid))
                        throw new InvalidOperationException("Close the campaign window before deleting it.");
                    if (!await _databaseFunctions.DeleteCampaign(fresh.cmpid))
                        throw new InvalidOperationException("The campaign was not deleted.");
                    break;
                case "Duplicate":
                case "DuplicateForecast":
                    bool forecast = action == "DuplicateForecast";
                    var duplicate = Create<NewCampaign>();
                    await duplicate.Initialize(fresh.clid, fresh, forecast);
                    ShowDialog(duplicate);
                    // If the dialog was closed without creating a campaign, nothing is copied.
                    if (!duplicate.success || duplicate._campaign == null) return;
                    // A forecast copy uses the version chosen in the dialog; a plain duplicate
                    // copies version 1.
                    if (!await _databaseFunctions.DuplicateCampaign(fresh.cmpid, duplicate._campaign.cmpid,
                        forecast ? duplicate.VersionToDuplicate : 1, forecast))
                        throw new InvalidOperationException("The new campaign was created, but copying failed. Refresh the list and inspect the new campaign before trying again.");
                    break;
                default:
                    throw new InvalidOperationException("Unknown action.");
            }
        }

        private async Task OpenCampaignAsync(CampaignDTO campaign)
        {
            // Access is rechecked before the window is found or created, so a removed assignment
            // blocks even refocusing an open window.
            var level = await GetAccessLevelAsync(campaign.clid);
            // An already open campaign window is restored and focused instead of opening a second
            // one.
            if (_openCampaigns.TryGetValue(campaign.cmpid, out var open))
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Show(); open.Activate(); return;
            }
            var window = Create<Campaign>();
            try
            {
                // Level 2, read-only, is passed as true.
                await window.Initialize(campaign, level == 2);
                // If the workspace closed during initialization, the new window is closed instead
                // of shown.
                if (_closed)
                {
                    window.Close();
                    return;
                }
                _openCampaigns.Add(campaign.cmpid, window);
                // The entry is removed when that window closes, which re-enables cancel, restore
                // and delete for the campaign.
                window.Closed += (_, _) => _openCampaigns.Remove(campaign.cmpid);
                window.Show();
                window.Activate();
            }
            catch
            {
                // On failure the entry and window are cleaned up, and the exception is rethrown
                // for RunAsync to report.
                _openCampaigns.Remove(campaign.cmpid);
                window.Close();
                throw;
            }
        }

        /// <summary>
        /// Public refresh entry point. While another operation runs it only sets _refreshRequested
        /// and returns a completed task; RunAsync performs the reload once that operation ends.
        /// </summary>
        public Task RefreshCampaignAsync(CampaignDTO campaign)
        {
            if (_closed)
                return Task.CompletedTask;
            if (_busy)
            {
                _refreshRequested = true;
                return Task.CompletedTask;
            }
            return RunAsync(ReloadAsync);
        }

        private async void Row_ActionRequested(object sender, WorkspaceRowActionEventArgs e)
        {
            // Marked handled first, so the routed event goes no further even when it is ignored.
            e.Handled = true;
            if (!IsReady)
                return;

            WorkspaceClient client;
            WorkspaceCampaign? campaign;
            switch (e.Row)
            {
                case WorkspaceClient selectedClient:
                    client = selectedClient;
                    campaign = null;
                    break;
                case WorkspaceCampaign selectedCampaign:
                    client = selectedCampaign.Client;
                    campaign = selectedCampaign;
                    break;
                default:
                    return;
            }
            // The row's client and campaign become the selection before the action runs, so the
            // action bar matches the row that was used.
            _selectedClient = client;
            _selectedCampaign = campaign;
            NotifyState();
            var action = e.Action;
            var clientDto = client.Client;
            var campaignDto = campaign?.Campaign;
            await RunAsync(async () =>
            {
                await ExecuteActionAsync(action, clientDto, campaignDto);
                if (action != "Open") await ReloadAsync();
            });
        }

        private void Workspace_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while an operation runs, so no await resumes against a closed
            // window.
            if (_busy)
            {
                e.Cancel = true;
                return;
            }
            if (!Confirm("Close the application?"))
                e.Cancel = true;
        }

        private void Workspace_Closed(object? sender, EventArgs e)
        {
            // The closed flag stops RunAsync, ReloadAsync and ApplyFilters from touching controls
            // after this point.
            _closed = true;
            _searchTimer.Stop();
            _searchTimer.Tick -= SearchTimer_Tick;
            if (ReferenceEquals(Current, this))
                Current = null;
            // Closing this window ends the whole application, including any open campaign windows.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
