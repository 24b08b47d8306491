/*
 * Main window of a desktop firewall front end: it keeps cached copies of what a background service
 * reports (status, history, rule snapshot) and of the locally stored intents, and rebuilds the
 * list views from them. User actions and timer polls all pass through Run and GuardAsync, which
 * run one action at a time under a token linked to the window's lifetime and keep only the latest
 * action that arrives while busy. Rendering copies the current fields into ViewInputs, builds a
 * ViewState and fills the keyed lists on a worker thread, then applies the state to controls with
 * _rendering set so toggle handlers ignore those changes. Rule changes go to the service as
 * batches or plan/apply requests, and intents are saved through IntentStore, with _intentsRead
 * recording when the file was last read or written. Closing is split into two passes: the first
 * cancels work, hides the window and waits for it to finish, and the second actually closes.
 */
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Qualarix.AppFirewall.Core;

namespace Qualarix.AppFirewall;

public partial class MainWindow: Qualarix.Design.Windowing.AppWindow {
    /// <summary>
    /// Windows WM_COPYDATA message number; OnMessage accepts it when a sender passes a program path
    /// to open on the detail page.
    /// </summary>
    private const int WmCopyData = 74;

    /// <summary>
    /// Either the injected client (demo host, tests) or a new ServiceClient created in the
    /// constructor.
    /// </summary>
    private readonly IServiceClient _service;
    /// <summary>
    /// Reads the current firewall rule snapshot that ReadRulesAsync and the ask-mode and
    /// intent-removal paths use.
    /// </summary>
    private readonly FirewallStore _firewall = new();
    /// <summary>
    /// Ticks every two seconds, but the tick handler decides whether a refresh is actually due.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() {
        Interval = TimeSpan.FromSeconds(2)
    };
    /// <summary>
    /// Cancelled once when closing starts; each action's token is linked to it, and LoadDetailAsync
    /// uses it directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Source for the action currently in GuardAsync; replaced and the old one disposed at the
    /// start of each run.
    /// </summary>
    private CancellationTokenSource? _action;
    /// <summary>
    /// Last task started by Run, awaited by OnClosing so shutdown waits for the running action.
    /// </summary>
    private Task? _pending;
    /// <summary>
    /// Toggles the user flipped whose bindings must be pushed back from their source after the
    /// action ends, so a declined or failed change does not leave the switch in the wrong position.
    /// </summary>
    private readonly List<Qualarix.Design.Controls.ToggleSwitch> _touched = [];
    private readonly bool _isDemoHost;
    /// <summary>
    /// Keyed lists back the visible collections; RenderLoopAsync fills them from each built
    /// ViewState, matching rows by the key selector given in the constructor.
    /// </summary>
    private readonly KeyedList<ProgramRow> _programRows;
    private readonly KeyedList<RateRow> _rateRows;
    private readonly KeyedList<ConnectionRow> _connectionRows;
    private readonly KeyedList<ChangeRow> _changeRows;
    private readonly KeyedList<OtherRuleCard> _detailRules;
    private readonly KeyedList<DomainRow> _detailDomains;
    private readonly KeyedList<ConnectionRow> _detailBlocked;
    /// <summary>
    /// True while GuardAsync runs an action; Run queues instead of starting, and the timer skips
    /// its tick.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once by OnClosing; from then on Run, rendering and error dialogs do nothing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Lets the second Close call made at the end of OnClosing go through.
    /// </summary>
    private bool _closeAllowed;
    /// <summary>
    /// True while Apply writes control values, so the Toggled handlers can tell programmatic
    /// changes from user clicks.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Render coalescing flags: one loop runs at a time, and a request during a pass sets
    /// _renderQueued for one more pass.
    /// </summary>
    private bool _renderRunning;
    private bool _renderQueued;
    /// <summary>
    /// Holds only the newest action requested while busy; an earlier queued action is overwritten.
    /// </summary>
    private Func<CancellationToken, Task>? _queued;
    private Task _render = Task.CompletedTask;
    private HistoryResponse _history = new([], [], [], []);
    private SystemUsageResult _system = new([], []);
    /// <summary>
    /// Starts at -1 so the first refresh always reads system usage, since no period index matches
    /// it.
    /// </summary>
    private int _systemPeriod = -1;
    private RuleSnapshot? _snapshot;
    private ProgramUsage[] _programs = [];
    private IntentDocument _intents = new();
    private ProgramHistoryResponse? _detailHistory;
    private DateTimeOffset _systemRead;
    private DateTimeOffset _lastRefresh;
    private DateTimeOffset _intentsRead;
    private StatusResponse? _live;
    /// <summary>
    /// Previous per-program blocked and allowed counters, keyed case-insensitively by path, passed
    /// to ViewBuilder.Usage with the seconds since _lastSample.
    /// </summary>
    private Dictionary<string, (long Blocked, long Allowed)> _sample = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1 so the first status with any epoch resets the samples; a later epoch change
    /// from the service discards them again.
    /// </summary>
    private long _activityEpoch = -1;
    private DateTimeOffset _lastSample;
    /// <summary>
    /// Start of the selected history range, used for history, per-program and system usage reads
    /// and written into the report.
    /// </summary>
    private DateTimeOffset _rangeStart;
    /// <summary>
    /// Error from the last failed status poll, cleared on success; ServiceNotice uses it together
    /// with _live to explain why the service is unusable.
    /// </summary>
    private IOException? _serviceError;
    /// <summary>
    /// Tag of the selected navigation page; while a program's detail is shown it stays "Programs",
    /// so Back returns there.
    /// </summary>
    private string _page = "Programs";
    private string? _detailPath;

    /// <summary>
    /// When a program path is passed, its detail page is opened once the window has loaded.
    /// </summary>
    public MainWindow(string? program = null, IServiceClient? service = null, bool isDemoHost = false) {
        InitializeComponent();
        _service = service ?? new ServiceClient();
        _isDemoHost = isDemoHost;
        if(program is not null) Loaded += (_,_) => OpenProgram(program);

        // Each keyed list gets a key selector and a comparison that orders its rows.
        _programRows = new(row => row.Key, ProgramRow.Order);
        _rateRows = new(row => row.Key, RateRow.Order);
        _connectionRows = new(row => row.Key, ConnectionRow.Newest);
        _changeRows = new(row => row.Key, ChangeRow.Newest);
        _detailRules = new(card => card.Rule.Id, OtherRuleCard.Order);
        _detailDomains = new(row => row.Domain, DomainRow.Order);
        _detailBlocked = new(row => row.Key, ConnectionRow.Newest);
        ProgramList.ItemsSource = _programRows.Items;
        LiveRates.ItemsSource = _rateRows.Items;
        Connections.ItemsSource = _connectionRows.Items;
        Changes.ItemsSource = _changeRows.Items;
        DetailRules.ItemsSource = _detailRules.Items;
        DetailDomains.ItemsSource = _detailDomains.Items;
        DetailBlocked.ItemsSource = _detailBlocked.Items;
        // ProgramList and DetailRules are not given to SortBy; the other five lists are.
        _rateRows.SortBy(LiveRates);
        _connectionRows.SortBy(Connections);
        _changeRows.SortBy(Changes);
        _detailDomains.SortBy(DetailDomains);
        _detailBlocked.SortBy(DetailBlocked);
        Navigation.SelectedItem = ProgramsItem;
        // The informational version is cut at the first '+', so "1.2.3+abc" shows as "1.2.3";
        // without the attribute the version part is empty.
        AboutCard.Description = Qualarix.AppFirewall.Properties.Resources.ProductDisplayName + " · " + string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Qualarix.AppFirewall.Properties.Resources.VersionFormat,
            typeof(MainWindow).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? ""
        );
        // A demo host loads nothing from the service and runs no timer; its data comes from
        // ConfigureForPromo instead.
        if(!_isDemoHost) {
            // Intents load first, then status; LoadAfterStatusAsync runs last because each of its
            // service-dependent steps checks ServiceReady, which needs _live.
            Loaded += (_,_) => Run(async token => {
                await LoadIntentsAsync();
                await PollStatusAsync(token);
                await LoadAfterStatusAsync(token);
            }, true);
            // On the Activity page every tick refreshes; elsewhere a refresh happens only after 30
            // seconds since the last one or while recovering, i.e. a status was once received but
            // the connection is now down. Ticks during an action or after closing starts are
            // dropped.
            _timer.Tick += (_,_) => {
                if(_busy || _closing) return;
                var recovering = _live is not null && !_service.Connected;
                if(_page != "Activity" && !recovering &&
                    DateTimeOffset.UtcNow - _lastRefresh < TimeSpan.FromSeconds(30)) return;
                // Passed with refresh true, so toggles are restored afterwards only if some were
                // touched.
                Run(async token => { await PollStatusAsync(token); await RefreshHistoryAsync(token); }, true);
            };
            _timer.Start();
        }
        Closing += OnClosing;
    }

    /// <summary>
    /// Demo-only entry point that sets all cached state directly and shows the requested page
    /// without calling the service.
    /// </summary>
    internal Task ConfigureForPromo(string page, IntentDocument intents,
        ProgramUsage[] programs, HistoryResponse history,
        StatusResponse live, RuleSnapshot snapshot,
        string? detailPath = null, ProgramHistoryResponse? detailHistory = null) {
        if(!_isDemoHost) throw new InvalidOperationException("ConfigureForPromo 只用于 isDemoHost 的窗口.");
        _intents = intents;
        _programs = programs;
        _history = history;
        _live = live;
        _snapshot = snapshot;
        // The detail page is shown by setting visibilities directly instead of through ShowDetail,
        // which would start LoadDetailAsync and replace the supplied detail history.
        if(page == "Detail" && detailPath is not null) {
            _page = "Programs";
            _detailPath = detailPath;
            _detailHistory = detailHistory;
            Navigation.SelectedItem = ProgramsItem;
            ProgramsPage.Visibility = Visibility.Collapsed;
            DetailPage.Visibility = Visibility.Visible;
            SettingsPage.Visibility = Visibility.Collapsed;
            ChangesPage.Visibility = Visibility.Collapsed;
            AppTitleBar.IsBackButtonVisible = true;
        } else if(page == "Changes") {
            ShowPage("Settings", Qualarix.AppFirewall.Properties.Resources.NavSettings);
            ShowChanges_Click(this, new RoutedEventArgs());
        } else {
            ShowPage(page, page switch {
                "Settings" => Qualarix.AppFirewall.Properties.Resources.NavSettings,
                "Activity" => Qualarix.AppFirewall.Properties.Resources.NavActivity,
                _ => Qualarix.AppFirewall.Properties.Resources.NavPrograms
            });
        }
        // Returned so the caller can wait until the configured state has been rendered.
        return RenderAsync();
    }

    /// <summary>
    /// Changes are allowed only when the last status says so and the client connection is still up;
    /// a lost connection turns this false even with a cached status.
    /// </summary>
    bool ServiceReady => _live?.CanChange == true && _service.Connected;

    /// <summary>
    /// The message hook needs the window handle, which exists only from SourceInitialized onward.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e) {
        base.OnSourceInitialized(e);
        System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)?.AddHook(OnMessage);
    }

    /// <summary>
    /// Accepts only WM_COPYDATA tagged App.OpenProgramData. Size is in bytes of UTF-16 text
    /// including the terminating null, so Size / 2 - 1 characters are read: "C:\a.exe" is 8
    /// characters, sent as 18 bytes, read as 18 / 2 - 1 = 8. Sizes of 2 or less (no characters) and
    /// over 65,536 are ignored.
    /// </summary>
    IntPtr OnMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
        if(message != WmCopyData) return default;
        var data = Marshal.PtrToStructure<App.CopyData>(lParam);
        if(data.Data != App.OpenProgramData || data.Size is <= 2 or > 65_536) return default;
        var path = Marshal.PtrToStringUni(data.Pointer, data.Size / 2 - 1)!;
        // Only fully qualified paths are opened, posted to the dispatcher so the sender's call
        // returns at once; other paths are still reported as handled.
        if(Path.IsPathFullyQualified(path)) Dispatcher.BeginInvoke(() => OpenProgram(path));
        handled = true;
        return new(1);
    }

    /// <summary>
    /// ShowPage clears any detail path, then ShowDetail sets the new one, so this order matters.
    /// </summary>
    void OpenProgram(string program) {
        Navigation.SelectedItem = ProgramsItem;
        ShowPage("Programs", Qualarix.AppFirewall.Properties.Resources.NavPrograms);
        ShowDetail(program);
    }

    /// <summary>
    /// Runs only once per service setting: when new-program notifications are on and known programs
    /// are not yet seeded. An IOException is swallowed so loading continues.
    /// </summary>
    async Task SeedKnownProgramsAsync(CancellationToken token) {
        if(!ServiceReady || _live?.Settings is not { NotifyNewPrograms: true, KnownSeeded: false }) return;
        try { await NewProgramSeed.RunAsync(_service, token); } catch(IOException) { }
    }

    bool AskMode => _live?.Settings.AskMode == true;

    /// <summary>
    /// Requests after closing starts are dropped. A request made while busy replaces any queued
    /// one, and the queued action later runs with refresh false, so RestoreTogglesAsync always
    /// follows it.
    /// </summary>
    void Run(Func<CancellationToken, Task> action, bool refresh = false) {
        if(_closing) return;
        if(_busy) {
            _queued = action;
            return;
        }
        _pending = GuardAsync(action, refresh);
    }

    /// <summary>
    /// The new source is linked to _lifetime, so closing the window also cancels the running
    /// action. Cancellation ends silently; any other exception becomes an error dialog unless the
    /// window is closing.
    /// </summary>
    async Task GuardAsync(Func<CancellationToken, Task> action, bool refresh) {
        _busy = true;
        _action?.Dispose();
        _action = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try {
            await action(_action.Token);
        } catch(OperationCanceledException) {
        } catch(Exception exception) {
            if(!_closing)
                await Qualarix.Design.Controls.Dialog.ShowMessageAsync(this,
                    Qualarix.AppFirewall.Properties.Resources.OperationFailed, exception.Message,
                    Qualarix.AppFirewall.Properties.Resources.Ok);
        } finally {
            _busy = false;
            // Timer refreshes skip the re-render and toggle reset unless toggles were touched;
            // user actions always get them.
            if(!_closing && (!refresh || _touched.Count > 0)) await RestoreTogglesAsync();
            var queued = _queued;
            if(queued is not null && !_closing) {
                _queued = null;
                Run(queued);
            }
        }
    }

    /// <summary>
    /// The touched list is copied and cleared before awaiting, so toggles flipped during the render
    /// are kept for the next restore.
    /// </summary>
    async Task RestoreTogglesAsync() {
        var touched = _touched.ToArray();
        _touched.Clear();
        await RenderAsync();
        // At Background priority this runs after the render's own updates, pushing each toggle's
        // bound source value back onto it.
        await Dispatcher.InvokeAsync(() => {
            foreach(var toggle in touched)
                toggle.GetBindingExpression(Qualarix.Design.Controls.ToggleSwitch.IsOnProperty)?.UpdateTarget();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    Task<bool> ConfirmAsync(string title, string message, string confirm) =>
        Qualarix.Design.Controls.Dialog.ConfirmAsync(this, title, message, confirm,
            Qualarix.AppFirewall.Properties.Resources.Cancel);

    /// <summary>
    /// The Activity page flag goes into the status request. One retry is made for an IOException
    /// other than ServiceUnavailableException; a second failure or an unavailable service clears
    /// _live and keeps the error. Other exceptions, including cancellation, pass up to GuardAsync.
    /// </summary>
    async Task PollStatusAsync(CancellationToken token) {
        var request = new StatusRequest(_page == "Activity");
        try {
            try {
                _live = await _service.RequestAsync<StatusResponse>("status", request, token);
            } catch(IOException error) when(error is not ServiceUnavailableException) {
                _live = await _service.RequestAsync<StatusResponse>("status", request, token);
            }
            _serviceError = null;
        } catch(IOException error) {
            _live = null;
            _serviceError = error;
        }
    }

    /// <summary>
    /// Seeding, history, rules, folder sync and tray start run in this order after a status poll,
    /// at startup and after the service is started.
    /// </summary>
    async Task LoadAfterStatusAsync(CancellationToken token) {
        await SeedKnownProgramsAsync(token);
        await RefreshHistoryAsync(token);
        await ReadRulesAsync(token);
        await SyncFoldersAsync(token);
        EnsureTray();
    }

    /// <summary>
    /// The message comes from ServiceNotice, so GuardAsync's error dialog shows the same reason as
    /// the service bar.
    /// </summary>
    IOException ServiceNotReady() =>
        new(ServiceNotice.Reason(_live, _serviceError));

    /// <summary>
    /// The button stays disabled for the whole attempt and is re-enabled in finally, even on
    /// failure or cancellation. A false result from StartServiceAsync ends the action without
    /// polling.
    /// </summary>
    void StartService_Click(object sender, RoutedEventArgs e) => Run(async token => {
        StartServiceButton.IsEnabled = false;
        try {
            if(!await ServiceClient.StartServiceAsync(token)) return;
            var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(1);
            await PollStatusAsync(token);
            // After the service is started it can take a while to answer. Polling repeats every
            // 500 ms while the service is still reported not running, and gives up after one minute.
            while(_serviceError is ServiceUnavailableException { Problem: ServiceProblem.NotRunning }) {
                if(DateTimeOffset.UtcNow > deadline)
                    throw new IOException(Qualarix.AppFirewall.Properties.Resources.ServiceStartNoResponse);
                await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                await PollStatusAsync(token);
            }
            await LoadAfterStatusAsync(token);
        } finally {
            StartServiceButton.IsEnabled = true;
        }
    });

    /// <summary>
    /// The in-memory intents are copied into a fresh document and Adopt is tried on that copy
    /// against the new snapshot. Only if it reports a change is the stored file loaded, adopted and
    /// saved, and it then becomes _intents.
    /// </summary>
    async Task ReadRulesAsync(CancellationToken token) {
        var snapshot = _snapshot = await _firewall.ReadAsync(token);
        if(IntentExpansion.Adopt(new IntentDocument {
            Intents = [.. _intents.Intents.Select(intent => new NetworkIntent {
                Id = intent.Id, Kind = intent.Kind, RuleIds = intent.RuleIds, Programs = intent.Programs })]
        }, snapshot)) {
            _intents = await Task.Run(() => {
                var loaded = IntentStore.Load();
                if(IntentExpansion.Adopt(loaded, snapshot)) IntentStore.Save(loaded);
                return loaded;
            }, token);
            // Stamped after the save, so RefreshHistoryAsync does not treat this write as an
            // outside change.
            _intentsRead = DateTimeOffset.UtcNow;
        }
        Render();
    }

    /// <summary>
    /// A tray process is started only when at least one of ask mode, lockdown or new-program
    /// notifications is on; with no status, settings is null and nothing starts. Failure to start
    /// the tray process is ignored.
    /// </summary>
    void EnsureTray() {
        var settings = _live?.Settings;
        if(settings is not { AskMode: true } and not { Lockdown: true } and not { NotifyNewPrograms: true }) return;
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ServiceIdentity.ShellPath, "--tray") {
                UseShellExecute = false
            })?.Dispose();
        } catch(System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// An empty response is returned when the service is not ready or the request fails, so a
    /// refresh still renders with empty lists.
    /// </summary>
    async Task<HistoryResponse> ReadHistoryAsync(DateTimeOffset since, CancellationToken token) {
        if(!ServiceReady) return new([], [], [], []);
        try {
            return await _service.RequestAsync<HistoryResponse>("history", new HistoryRequest(since), token);
        } catch(IOException) {
            return new([], [], [], []);
        }
    }

    /// <summary>
    /// Reads one program's history from _rangeStart; like ReadHistoryAsync, it returns an empty
    /// response when the service is not ready or fails.
    /// </summary>
    async Task<ProgramHistoryResponse> ReadProgramAsync(string path, CancellationToken token) {
        if(!ServiceReady) return new([], []);
        try {
            return await _service.RequestAsync<ProgramHistoryResponse>(
                "program", new ProgramHistoryRequest(path, _rangeStart), token);
        } catch(IOException) {
            return new([], []);
        }
    }

    /// <summary>
    /// Period index 1 selects 168 hours (7 days), index 2 selects 720 hours (30 days), and anything
    /// else 24 hours.
    /// </summary>
    async Task RefreshHistoryAsync(CancellationToken token) {
        var hours = Period.SelectedIndex switch { 1 => 168, 2 => 720, _ => 24 };
        _rangeStart = DateTimeOffset.UtcNow.AddHours(-hours);
        _history = await ReadHistoryAsync(_rangeStart, token);
        if(_detailPath is { } detail) _detailHistory = await ReadProgramAsync(detail, token);
        // The stamp is copied so the worker compares against this value. The intents file is
        // reloaded only when it was written after the last read or save made here, i.e. by
        // something else.
        var intentsRead = _intentsRead;
        if(await Task.Run(() => File.Exists(IntentStore.FilePath)
            && File.GetLastWriteTimeUtc(IntentStore.FilePath) > intentsRead, token))
            await LoadIntentsAsync();
        if(_live is not null && _live.Capture.ActivityEpoch != _activityEpoch) {
            _sample = new(StringComparer.OrdinalIgnoreCase);
            _activityEpoch = _live.Capture.ActivityEpoch;
        }
        var now = DateTimeOffset.UtcNow;
        // System usage is read again when the period changed or the last read is over a minute
        // old.
        if(_systemPeriod != Period.SelectedIndex || now - _systemRead > TimeSpan.FromMinutes(1)) {
            var start = _rangeStart;
            _system = await Task.Run(() => SystemUsage.ReadAsync(start, now, token), token);
            _systemRead = now;
            _systemPeriod = Period.SelectedIndex;
        }
        // Fields are copied to locals so the worker thread sees one consistent set. On the
        // Activity page with two-second ticks, seconds is about 2.
        var system = _system;
        var history = _history;
        var live = _live;
        var previous = _sample;
        var seconds = (now - _lastSample).TotalSeconds;
        (_programs, _sample) = await Task.Run(() => ViewBuilder.Usage(
            system, history, live, previous, seconds), token);
        _lastSample = now;
        _lastRefresh = now;
        await RenderAsync();
    }

    void Render() => _ = RenderAsync();

    /// <summary>
    /// Before initialization or after closing starts, no render happens. While a loop runs, a
    /// request only marks another pass and returns the running task, so several requests during one
    /// pass produce a single extra pass.
    /// </summary>
    Task RenderAsync() {
        if(!IsInitialized || _closing) return Task.CompletedTask;
        if(_renderRunning) {
            _renderQueued = true;
            return _render;
        }
        _render = RenderLoopAsync();
        return _render;
    }

    async Task RenderLoopAsync() {
        _renderRunning = true;
        try {
            do {
                _renderQueued = false;
                // Inputs, including the search text, are read on the UI thread before the work
                // moves to a worker.
                var input = new ViewInputs(_intents.Intents.ToArray(), _programs,
                    _history.Domains, _history.Blocked, _live, _history.Changes,
                    _snapshot, Search.Text.Trim(), ServiceReady, _detailPath, _detailHistory);
                // Building the view and updating the keyed lists happen off the UI thread; only
                // Apply touches controls.
                var state = await Task.Run(() => {
                    var value = ViewBuilder.Build(input);
                    _programRows.Set(value.Programs);
                    _rateRows.Set(value.Rates);
                    _connectionRows.Set(value.Connections);
                    _changeRows.Set(value.Changes);
                    _detailRules.Set(value.Detail?.Rules ?? []);
                    _detailDomains.Set(value.Detail?.Domains ?? []);
                    _detailBlocked.Set(value.Detail?.Blocked ?? []);
                    return value;
                });
                // The window may have started closing while the build ran; no controls are touched
                // then.
                if(_closing) return;
                Apply(state);
            } while(_renderQueued);
        } finally {
            _renderRunning = false;
        }
    }

    /// <summary>
    /// Writes the built state and current settings to controls under _rendering, so the Toggled
    /// handlers return early for these changes.
    /// </summary>
    void Apply(ViewState state) {
        _rendering = true;
        try {
            var notice = ServiceNotice.For(_live, _serviceError);
            ServiceBar.IsOpen = notice is not null;
            if(notice is not null) {
                ServiceBar.Severity = notice.Severity;
                ServiceBar.Title = notice.Title;
                ServiceBar.Message = notice.Message;
                ServiceBar.Action = notice.CanStartService ? StartServiceButton : null;
            }
            EmptyText.Visibility = state.Programs.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FirewallOffBar.IsOpen = state.FirewallOff.Length != 0;
            FirewallOffBar.Message = state.FirewallOff.Length != 0
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Qualarix.AppFirewall.Properties.Resources.FirewallOff,
                    string.Join(Qualarix.AppFirewall.Properties.Resources.ListSeparator,
                        state.FirewallOff))
                : "";
            LivePanel.Visibility = _live?.Capture.Live == true ? Visibility.Visible : Visibility.Collapsed;
            ConnectionsPanel.Visibility = state.Connections.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The divider appears only when both the live panel and the connections panel are
            // visible; the empty notice only when both are hidden.
            ActivityDivider.Visibility = LivePanel.Visibility == Visibility.Visible
                && ConnectionsPanel.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            ActivityEmpty.Visibility = LivePanel.Visibility == Visibility.Collapsed
                && ConnectionsPanel.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
            ActivityEmpty.Description = ServiceReady
                ? Qualarix.AppFirewall.Properties.Resources.ActivityEmptyDescription
                : Qualarix.AppFirewall.Properties.Resources.ActivityUnavailableDescription;
            Changes.Visibility = state.Changes.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            NoChangesText.Visibility = state.Changes.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyDetail(state.Detail);
            var settings = _live?.Settings;
            AskModeSwitch.IsOn = settings?.AskMode == true;
            AskModeSwitch.IsEnabled = ServiceReady;
            // With no status, domain recording and notifications show as on, and ask mode and
            // lockdown as off; the Toggled handlers compare against the same defaults.
            RecordDomainsSwitch.IsOn = settings?.RecordDomains ?? true;
            RecordDomainsSwitch.IsEnabled = ServiceReady;
            NotifySwitch.IsOn = settings?.NotifyNewPrograms ?? true;
            NotifySwitch.IsEnabled = ServiceReady;
            LockdownSwitch.IsOn = settings?.Lockdown == true;
            LockdownSwitch.IsEnabled = ServiceReady;
            LockdownBar.IsOpen = settings?.Lockdown == true;
            AskModeErrorBar.IsOpen = !string.IsNullOrEmpty(settings?.AskModeError);
            AskModeErrorBar.Message = settings?.AskModeError ?? "";
        } finally {
            _rendering = false;
        }
    }

    /// <summary>
    /// Skipped when there is no detail view or the detail path was cleared, for example by leaving
    /// the page while the view was being built.
    /// </summary>
    void ApplyDetail(DetailView? detail) {
        if(detail is null || _detailPath is null) return;
        Navigation.Header = detail.Name;
        DetailIcon.Source = detail.Icon;
        DetailPublisher.Text = detail.Publisher;
        DetailPublisher.Visibility = detail.Publisher.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailPath.Text = _detailPath;
        DetailAllowSwitch.IsOn = detail.Allowed;
        DetailAllowSwitch.IsEnabled = detail.CanToggle;
        DetailAllowCard.Description = detail.AllowDescription;
        DetailRulesHeader.Visibility = DetailRules.Visibility =
            detail.Rules.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        DetailUsage.Text = detail.Usage;
        // The selected period's label serves as the usage card's description.
        DetailUsageCard.Description = (Period.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string;
        DetailDomainsHeader.Visibility = DetailDomains.Visibility =
            detail.Domains.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        DetailBlockedHeader.Visibility = DetailBlocked.Visibility =
            detail.Blocked.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The no-capture note appears only after the program's history has loaded and it has no
        // domains and no blocked connections.
        DetailNoCapture.Visibility = detail.Loaded && detail.Domains.Length == 0 && detail.Blocked.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Render();

    void Find_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => Search.Focus();

    void PaneToggle_Click(object sender, RoutedEventArgs e) => Navigation.IsPaneOpen = !Navigation.IsPaneOpen;

    /// <summary>
    /// Selection events before the window has loaded are ignored. Counters sampled for the old
    /// range are dropped before refreshing.
    /// </summary>
    void Period_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if(!IsLoaded) return;
        _sample = new(StringComparer.OrdinalIgnoreCase);
        Run(RefreshHistoryAsync, true);
    }

    void Navigation_SelectionChanged(Qualarix.Design.Controls.NavigationView sender,
        Qualarix.Design.Controls.NavigationViewSelectionChangedEventArgs args) {
        if(args.SelectedItem is Qualarix.Design.Controls.NavigationViewItem item)
            ShowPage((string)item.Tag, (string)item.Content);
    }

    /// <summary>
    /// Switching pages always leaves the detail view and drops its history. Opening Activity
    /// triggers an immediate refresh, since the status request differs on that page.
    /// </summary>
    void ShowPage(string page, string title) {
        _page = page;
        _detailPath = null;
        _detailHistory = null;
        Navigation.Header = title;
        ProgramsPage.Visibility = page == "Programs" ? Visibility.Visible : Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Collapsed;
        ActivityPage.Visibility = page == "Activity" ? Visibility.Visible : Visibility.Collapsed;
        ChangesPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        AppTitleBar.IsBackButtonVisible = false;
        if(page == "Activity" && IsLoaded) Run(async token => {
            await PollStatusAsync(token);
            await RefreshHistoryAsync(token);
        }, true);
    }

    /// <summary>
    /// The old history is cleared first, so the previous program's data is not shown. Rendering
    /// happens at once, and the program's history loads in the background.
    /// </summary>
    void ShowDetail(string path) {
        _detailPath = path;
        _detailHistory = null;
        ProgramsPage.Visibility = Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Visible;
        DetailPage.ScrollToTop();
        AppTitleBar.IsBackButtonVisible = true;
        Render();
        _ = LoadDetailAsync(path);
    }

    /// <summary>
    /// Runs outside Run and uses only the window lifetime token. If another program was opened
    /// meanwhile (say A, then B before A's read returns), A's result is dropped.
    /// </summary>
    async Task LoadDetailAsync(string path) {
        try {
            var history = await ReadProgramAsync(path, _lifetime.Token);
            if(_detailPath != path) return;
            _detailHistory = history;
            Render();
        } catch(OperationCanceledException) { }
    }

    /// <summary>
    /// Returns to the page stored in _page, titled from the selected navigation item, falling back
    /// to the Programs title.
    /// </summary>
    void Back_Click(object sender, RoutedEventArgs e) => ShowPage(_page,
        (Navigation.SelectedItem as Qualarix.Design.Controls.NavigationViewItem)?.Content as string ?? Qualarix.AppFirewall.Properties.Resources.NavPrograms);

    void ShowChanges_Click(object sender, RoutedEventArgs e) {
        Navigation.Header = Qualarix.AppFirewall.Properties.Resources.ChangesTitle;
        SettingsPage.Visibility = Visibility.Collapsed;
        ChangesPage.Visibility = Visibility.Visible;
        AppTitleBar.IsBackButtonVisible = true;
    }

    /// <summary>
    /// Ignores changes made by Apply and toggles that already match the card. The toggle is
    /// recorded so it is reset if the user cancels or the change fails.
    /// </summary>
    void OtherRule_Toggled(object sender, RoutedEventArgs e) {
        if(_rendering || sender is not Qualarix.Design.Controls.ToggleSwitch toggle || toggle.DataContext is not OtherRuleCard card || toggle.IsOn == card.Enabled)
            return;
        _touched.Add(toggle);
        var enable = toggle.IsOn;
        Run(async token => {
            if(!ServiceReady) throw ServiceNotReady();
            if(!await ConfirmAsync(card.Name,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    enable ? Qualarix.AppFirewall.Properties.Resources.ConfirmEnableRule : Qualarix.AppFirewall.Properties.Resources.ConfirmDisableRule,
                    card.Name),
                Qualarix.AppFirewall.Properties.Resources.Ok)) return;
            // The plan edits the rule's own definition with only Enabled changed.
            await ApplyPlanAsync(new(card.Rule.Id, RuleEdit.From(card.Rule) with { Enabled = enable }, null, true), token);
        });
    }

    /// <summary>
    /// Clicks that start on the card's toggle switch do not open the detail page, and only cards
    /// for programs open it.
    /// </summary>
    void ProgramCard_Click(object sender, RoutedEventArgs e) {
        if(e.OriginalSource is Qualarix.Design.Controls.ToggleSwitch
            || (sender as System.Windows.FrameworkElement)?.DataContext is not ProgramCard { IsProgram: true } card)
            return;
        ShowDetail(card.Target);
    }

    void AllowSwitch_Toggled(object sender, RoutedEventArgs e) {
        if(_rendering || sender is not Qualarix.Design.Controls.ToggleSwitch toggle)
            return;
        string kind;
        string target;
        // The detail switch is compared with the effective allowed state for the program rather
        // than a card, and it is not added to _touched, since the next render sets it from the
        // view.
        if(toggle == DetailAllowSwitch) {
            if(_detailPath is null || toggle.IsOn == ViewBuilder.EffectiveAllowed(_intents.Intents, AskMode, "program", _detailPath))
                return;
            target = _detailPath;
            kind = "program";
        } else {
            if(toggle.DataContext is not ProgramCard card || toggle.IsOn == card.Allowed) return;
            target = card.Target;
            kind = card.Kind;
            _touched.Add(toggle);
        }
        var allow = toggle.IsOn;
        // Turning a folder back on removes its blocking intent when one exists. Every other folder
        // change runs a no-op action, whose re-render and toggle restore put the switch back.
        if(kind == "folder") {
            if(allow && ViewBuilder.TargetIntent(_intents.Intents, kind, target) is { } folder) {
                Run(token => RemoveIntentAsync(folder, token));
            } else Run(_ => Task.CompletedTask);
            return;
        }
        Run(token => SetAllowedAsync(kind, target, allow, token));
    }

    /// <summary>
    /// Program info and existence are gathered on a worker. Existence is true for non-program
    /// kinds; programs need a fully qualified path to an existing file.
    /// </summary>
    async Task SetAllowedAsync(string kind, string target, bool allow, CancellationToken token) {
        if(!ServiceReady) throw ServiceNotReady();
        var (info, exists) = await Task.Run(() => (kind == "package"
            ? ProgramInfoCache.Package(target)
            : ProgramInfoCache.Program(target),
            kind != "program" || Path.IsPathFullyQualified(target) && File.Exists(target)), token);
        if(allow) {
            // Confirmation is asked only when a blocking intent exists for the target. In ask mode
            // an explicit allow (true) is recorded; otherwise null is passed.
            var block = ViewBuilder.TargetIntent(_intents.Intents, kind, target);
            if(block is { Allow: false } && !await ConfirmAsync(
                Qualarix.AppFirewall.Properties.Resources.RemoveBlockTitle,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Qualarix.AppFirewall.Properties.Resources.RemoveBlockBody,
                    target),
                Qualarix.AppFirewall.Properties.Resources.AllowButton)) return;
            // _snapshot must already have been read by an earlier ReadRulesAsync.
            _intents = await IntentActions.SetAsync(_service, _snapshot!, kind, target, info.Name,
                AskMode ? true : null,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Qualarix.AppFirewall.Properties.Resources.PromptAllowed,
                    target), token);
        } else {
            // Blocking requires the program file to exist; the IOException message becomes
            // GuardAsync's error dialog.
            if(!exists) throw new IOException(Qualarix.AppFirewall.Properties.Resources.ChooseProgram);
            var warning = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Qualarix.AppFirewall.Properties.Resources.ProgramBlockBody,
                target);
            if(!await ConfirmAsync(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Qualarix.AppFirewall.Properties.Resources.ConfirmBlockProgram, info.Name),
                warning, Qualarix.AppFirewall.Properties.Resources.BlockButton)) return;
            _intents = await IntentActions.SetAsync(_service, _snapshot!, kind, target, info.Name, false,
                warning, token);
        }
        // Stamped after the save so the next refresh does not reload this write; the rules are
        // then re-read to show the new state.
        _intentsRead = DateTimeOffset.UtcNow;
        await ReadRulesAsync(token);
    }

    void OpenLocation_Click(object sender, RoutedEventArgs e) {
        if(_detailPath is null) return;
        // "/select," with the path as one argument opens Explorer with the file highlighted.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") {
            UseShellExecute = false,
            ArgumentList = { "/select," + _detailPath }
        })?.Dispose();
    }

    void Notices_Click(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "notepad.exe")) {
            UseShellExecute = false,
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md") }
        })?.Dispose();

    /// <summary>
    /// Opens the Windows Firewall console through mmc; a failure to launch it is ignored.
    /// </summary>
    void OpenWindowsFirewall_Click(object sender, RoutedEventArgs e) {
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "mmc.exe")) { UseShellExecute = true };
        start.ArgumentList.Add("wf.msc");
        try { System.Diagnostics.Process.Start(start)?.Dispose(); } catch(System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Turning ask mode on goes through a confirmation dialog; turning it off is a plain settings
    /// change.
    /// </summary>
    void AskModeSwitch_Toggled(object sender, RoutedEventArgs e) {
        if(_rendering || AskModeSwitch.IsOn == AskMode) return;
        var enable = AskModeSwitch.IsOn;
        Run(token => enable ? EnableAskModeAsync(token) : ChangeSettingsAsync(new(AskMode: false), token));
    }

    /// <summary>
    /// After the setting changes, known programs may be seeded and the tray started, both of which
    /// depend on the new value.
    /// </summary>
    void NotifySwitch_Toggled(object sender, RoutedEventArgs e) {
        if(_rendering || NotifySwitch.IsOn == (_live?.Settings.NotifyNewPrograms ?? true)) return;
        var notify = NotifySwitch.IsOn;
        Run(async token => {
            await ChangeSettingsAsync(new(NotifyNewPrograms: notify), token);
            await SeedKnownProgramsAsync(token);
            EnsureTray();
        });
    }

    void LockdownSwitch_Toggled(object sender, RoutedEventArgs e) {
        if(_rendering || LockdownSwitch.IsOn == (_live?.Settings.Lockdown ?? false)) return;
        var locked = LockdownSwitch.IsOn;
        Run(token => SetLockdownAsync(locked, token));
    }

    void RestoreNetwork_Click(object sender, RoutedEventArgs e) => Run(token => SetLockdownAsync(false, token));

    /// <summary>
    /// The tray process is checked after the change, since lockdown is one of the settings that
    /// needs it.
    /// </summary>
    async Task SetLockdownAsync(bool locked, CancellationToken token) {
        await ChangeSettingsAsync(new(Lockdown: locked), token);
        EnsureTray();
    }

    void RecordDomainsSwitch_Toggled(object sender, RoutedEventArgs e) {
        if(_rendering || RecordDomainsSwitch.IsOn == (_live?.Settings.RecordDomains ?? true)) return;
        var record = RecordDomainsSwitch.IsOn;
        Run(token => ChangeSettingsAsync(new(RecordDomains: record), token));
    }

    /// <summary>
    /// The status is polled after the change to pick up the new settings, and rules are re-read
    /// because settings can change them.
    /// </summary>
    async Task ChangeSettingsAsync(SettingsRequest request, CancellationToken token) {
        if(!ServiceReady) throw ServiceNotReady();
        await _service.RequestAsync<ServiceSettings>("settings", request, token);
        await PollStatusAsync(token);
        await ReadRulesAsync(token);
    }

    /// <summary>
    /// If the dialog is not confirmed, nothing changes. With the checkbox left checked, programs
    /// and packages used in the last 30 days are allowed before ask mode is turned on.
    /// </summary>
    async Task EnableAskModeAsync(CancellationToken token) {
        if(!ServiceReady) throw ServiceNotReady();
        var allowRecent = new System.Windows.Controls.CheckBox {
            Content = Qualarix.AppFirewall.Properties.Resources.AllowRecent,
            IsChecked = true,
            Margin = new(0, 12, 0, 0)
        };
        var body = new System.Windows.Controls.StackPanel();
        body.Children.Add(new System.Windows.Controls.TextBlock {
            Text = Qualarix.AppFirewall.Properties.Resources.AskModeConfirmBody, TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(allowRecent);
        var result = await new Qualarix.Design.Controls.Dialog {
            Title = Qualarix.AppFirewall.Properties.Resources.AskModeConfirmTitle,
            Content = body,
            PrimaryButtonText = Qualarix.AppFirewall.Properties.Resources.TurnOn,
            CloseButtonText = Qualarix.AppFirewall.Properties.Resources.Cancel,
            DefaultButton = Qualarix.Design.Controls.DialogButton.Primary
        }.ShowAsync(this, token);
        if(result != Qualarix.Design.Controls.DialogChoice.Primary) return;
        if(allowRecent.IsChecked == true) {
            var intents = _intents.Intents.ToArray();
            var snapshot = _snapshot ?? await _firewall.ReadAsync(token);
            await AllowAllAsync(await Task.Run(async () => {
                var now = DateTimeOffset.Now;
                // A row with a path becomes a program, a row whose Id is a package family name
                // becomes a package, and any other row is dropped. Programs must still exist on
                // disk.
                return (await SystemUsage.ReadAsync(now.AddDays(-30), now, token)).Rows
                    .Select(row => row.Path.Length > 0 ? (Kind: "program", Target: row.Path)
                        : PackageIdentity.IsFamilyName(row.Id) ? (Kind: "package", Target: row.Id) : (Kind: "", Target: ""))
                    .Where(item => item.Kind.Length > 0
                        && (item.Kind == "package" || File.Exists(item.Target)))
                    .Where(item => ViewBuilder.TargetIntent(intents, item.Kind, item.Target) is null
                        && (item.Kind != "program"
                            || ViewBuilder.FolderCovering(intents, item.Target) is null))
                    .Distinct().ToArray();
            }, token), snapshot, token);
        }
        await ChangeSettingsAsync(new(AskMode: true, RecordDomains: null, Lockdown: null, NotifyNewPrograms: null), token);
        EnsureTray();
    }

    /// <summary>
    /// Targets are handled 80 at a time. For each chunk, intents and their rule changes are built
    /// on a worker, sent as one batch, and then added to the front of the freshly loaded intents
    /// file.
    /// </summary>
    async Task AllowAllAsync((string Kind, string Target)[] targets, RuleSnapshot snapshot, CancellationToken token) {
        foreach(var chunk in targets.Chunk(80)) {
            var (added, changes) = await Task.Run(() => {
                var added = new List<NetworkIntent>();
                var changes = new List<FirewallChange>();
                foreach(var (kind, target) in chunk) {
                    string sid;
                    try {
                        // Packages need a SID from PackageSid, and a target whose lookup throws
                        // IOException is skipped; programs use their path here.
                        sid = kind == "package" ? IntentActions.PackageSid(target) : target;
                    } catch(IOException) {
                        continue;
                    }
                    var info = kind == "package"
                        ? ProgramInfoCache.Package(target) : ProgramInfoCache.Program(target);
                    var intent = new NetworkIntent {
                        Id = Guid.NewGuid().ToString("N"),
                        Kind = kind,
                        Target = target,
                        Title = info.Name,
                        Allow = true,
                        Warning = string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            Qualarix.AppFirewall.Properties.Resources.PromptAllowed,
                            target)
                    };
                    changes.AddRange(IntentExpansion.Append(intent, [sid]));
                    added.Add(intent);
                }
                return (added, changes);
            }, token);
            // A chunk whose targets were all skipped sends nothing and saves nothing.
            if(changes.Count == 0) continue;
            await _service.RequestAsync<BatchResult>("batch",
                new BatchRequest([.. changes]), token);
            _intents = await Task.Run(() => {
                var document = IntentStore.Load();
                document.Intents.InsertRange(0, added);
                IntentStore.Save(document);
                return document;
            }, token);
            _intentsRead = DateTimeOffset.UtcNow;
        }
    }

    void BlockProgram_Click(object sender, RoutedEventArgs e) => Run(async token => {
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Filter = Qualarix.AppFirewall.Properties.Resources.ProgramFilter,
            Title = Qualarix.AppFirewall.Properties.Resources.ChooseProgram
        };
        if(dialog.ShowDialog(this) != true) return;
        await SetAllowedAsync("program", dialog.FileName, false, token);
    });

    void BlockFolder_Click(object sender, RoutedEventArgs e) => Run(BlockFolderAsync);

    /// <summary>
    /// Needs a selected change row with a record. Without one, the IOException message is shown to
    /// the user.
    /// </summary>
    void Restore_Click(object sender, RoutedEventArgs e) => Run(async token => {
        if(!ServiceReady) throw ServiceNotReady();
        if(Changes.SelectedItem is not Qualarix.UI.LiveData.LiveRow<string, ChangeRow> { Value.Record: { } record })
            throw new IOException(Qualarix.AppFirewall.Properties.Resources.SelectChange);
        if(!await ConfirmAsync(Qualarix.AppFirewall.Properties.Resources.ConfirmRestoreTitle,
            Qualarix.AppFirewall.Properties.Resources.ConfirmRestoreBody,
            Qualarix.AppFirewall.Properties.Resources.RestoreChange)) return;
        await ApplyPlanAsync(new("", null, record.Id, false), token);
    });

    /// <summary>
    /// The plan is requested first, then applied by its Id. Rules and history are re-read so the
    /// program lists and the Changes list show the result.
    /// </summary>
    async Task ApplyPlanAsync(PlanRequest request, CancellationToken token) {
        var plan = await _service.RequestAsync<ChangePlan>("plan", request, token);
        await _service.RequestAsync<ChangeRecord>("apply", plan.Id, token);
        await ReadRulesAsync(token);
        await RefreshHistoryAsync(token);
    }

    void Report_Click(object sender, RoutedEventArgs e) => Run(async token => {
        var dialog = new SaveFileDialog {
            Filter = Qualarix.AppFirewall.Properties.Resources.ExportFilter,
            FileName = Qualarix.AppFirewall.Properties.Resources.ExportFileName,
            OverwritePrompt = true
        };
        if(dialog.ShowDialog(this) != true) return;
        // With the service ready the coverage text comes from the service; otherwise the report
        // records why it is unavailable.
        var coverage = ServiceReady
            ? await _service.RequestAsync<string>("coverage", null, token)
            : ServiceNotice.Reason(_live, _serviceError);
        var report = new { UtcTime = DateTimeOffset.UtcNow, Since = _rangeStart,
            Notice = Qualarix.AppFirewall.Properties.Resources.ReportNotice, Plan = _intents, Coverage = _snapshot,
            System = _system, Usage = _history.Usage,
            Domains = _history.Domains, Blocked = _history.Blocked, Changes = _history.Changes,
            CoverageCheck = coverage, Capture = _live is null ? null : new {
                Status = _live.Capture, Settings = _live.Settings } };
        var path = dialog.FileName;
        await Task.Run(async () => {
            var text = Qualarix.AppFirewall.Core.DataJson.Write(report);
            // For a .html file name, the JSON is HTML-encoded inside a pre element of a minimal
            // page; any other extension gets the plain JSON.
            var output = Path.GetExtension(path).Equals(".html", StringComparison.OrdinalIgnoreCase)
                ? "<!doctype html><html><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(
                    Qualarix.AppFirewall.Properties.Resources.ProductDisplayName) + "</title><style>body{font:15px system-ui;margin:32px}pre{white-space:pre-wrap;overflow-wrap:anywhere}</style><h1>" +
                    System.Net.WebUtility.HtmlEncode(
                        Qualarix.AppFirewall.Properties.Resources.ProductDisplayName) + "</h1><pre>" +
                    System.Net.WebUtility.HtmlEncode(text) + "</pre></html>" : text;
            // The file is written to a uniquely named temporary path and then moved over the
            // target, replacing any existing file in one step. It is encoded as UTF-8 without a
            // byte order mark.
            var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            await File.WriteAllTextAsync(temporary, output, new System.Text.UTF8Encoding(false), token);
            File.Move(temporary, path, true);
        }, token);
    });

    /// <summary>
    /// The stamp is taken before loading, so a write that lands during the load is newer and gets
    /// picked up at the next refresh.
    /// </summary>
    async Task LoadIntentsAsync() {
        try {
            _intentsRead = DateTimeOffset.UtcNow;
            _intents = await Task.Run(IntentStore.Load);
        } catch(IOException) {
            // A failed load leaves an empty intent list instead of stale data, and clears the read
            // time so the next refresh reads the file again, then rethrows so GuardAsync shows the
            // error.
            _intents = new();
            _intentsRead = DateTimeOffset.MinValue;
            throw;
        } finally { Render(); }
    }

    /// <summary>
    /// The folder is scanned for programs before confirming, and the dialog lists at most 20 of
    /// them: with 25, the first 20 appear followed by a line with "…".
    /// </summary>
    async Task BlockFolderAsync(CancellationToken token) {
        if(!ServiceReady) throw ServiceNotReady();
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Qualarix.AppFirewall.Properties.Resources.ChooseFolder };
        if(dialog.ShowDialog(this) != true) return;
        var folder = dialog.FolderName;
        var programs = await Task.Run(() => IntentExpansion.EnumeratePrograms(folder), token);
        var list = string.Join("\n", programs.Take(20))
            + (programs.Length > 20 ? "\n…" : "");
        var warning = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Qualarix.AppFirewall.Properties.Resources.FolderBlockBody,
            programs.Length, list);
        if(!await ConfirmAsync(Qualarix.AppFirewall.Properties.Resources.ConfirmBlockFolder,
            warning, Qualarix.AppFirewall.Properties.Resources.BlockButton)) return;
        // Trailing separators are trimmed before taking the name, so "C:\Tools\" gets the title
        // "Tools".
        var intent = new NetworkIntent {
            Id = Guid.NewGuid().ToString("N"), Kind = "folder", Target = folder,
            Title = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            Warning = warning
        };
        // Rules are committed before the intent is saved. Any intent with the same Id is removed
        // first, and the new one is placed at the top of the stored list.
        await CommitChangesAsync(IntentExpansion.Append(intent, programs), token);
        _intents = await Task.Run(() => {
            var document = IntentStore.Load();
            document.Intents.RemoveAll(item => item.Id == intent.Id);
            document.Intents.Insert(0, intent);
            IntentStore.Save(document);
            return document;
        }, token);
        _intentsRead = DateTimeOffset.UtcNow;
        await ReadRulesAsync(token);
    }

    /// <summary>
    /// Each folder intent's directory is scanned again, and Diff yields the SIDs not yet covered.
    /// Folders that throw IOException are skipped, and nothing is sent or saved when no folder has
    /// additions.
    /// </summary>
    async Task SyncFoldersAsync(CancellationToken token) {
        if(!ServiceReady) return;
        var folders = _intents.Intents.Where(intent => intent.Kind == "folder").ToArray();
        var additions = await Task.Run(() => {
            var added = new List<(NetworkIntent Intent, string[] Sids)>();
            foreach(var folder in folders) {
                string[] programs;
                try {
                    programs = IntentExpansion.EnumeratePrograms(folder.Target);
                } catch(IOException) {
                    continue;
                }
                var (sids, _) = IntentExpansion.Diff(folder, programs);
                if(sids.Length > 0) added.Add((folder, sids));
            }
            return added;
        }, token);
        if(additions.Count == 0) return;
        await CommitChangesAsync([.. additions.SelectMany(item =>
            IntentExpansion.Append(item.Intent, item.Sids))], token);
        // The in-memory document is saved as it stands after the additions were committed.
        var document = _intents;
        await Task.Run(() => IntentStore.Save(document), token);
        _intentsRead = DateTimeOffset.UtcNow;
        await ReadRulesAsync(token);
    }

    /// <summary>
    /// Asks before removing, then sets the target's intent with null and an empty warning. The
    /// rules are read first if no snapshot exists yet.
    /// </summary>
    async Task RemoveIntentAsync(NetworkIntent intent, CancellationToken token) {
        if(!ServiceReady) throw ServiceNotReady();
        if(!await ConfirmAsync(Qualarix.AppFirewall.Properties.Resources.RemoveBlockTitle,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Qualarix.AppFirewall.Properties.Resources.RemoveBlockBody,
                intent.Target),
            Qualarix.AppFirewall.Properties.Resources.AllowButton)) return;
        _intents = await IntentActions.SetAsync(_service, _snapshot ?? await _firewall.ReadAsync(token), intent.Kind, intent.Target, intent.Title, null, "", token);
        _intentsRead = DateTimeOffset.UtcNow;
        await ReadRulesAsync(token);
    }

    // The service takes at most 80 changes a batch, so a folder's rules go in several.
    async Task CommitChangesAsync(FirewallChange[] changes, CancellationToken token) {
        // Chunking at 80 turns, for example, 170 changes into batches of 80, 80 and 10, sent one
        // after another.
        foreach(var chunk in changes.Chunk(80))
            await _service.RequestAsync<BatchResult>("batch", new BatchRequest(chunk), token);
    }

    /// <summary>
    /// The first close request is cancelled and this handler takes over. It stops the timer,
    /// cancels both token sources, and yields so the Closing event returns before the window is
    /// hidden. It then waits for the pending action and render and disposes the client, showing any
    /// error in a separate message window because this one is hidden. Close requests arriving
    /// during this are cancelled and return.
    /// </summary>
    async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
        if(_closeAllowed) return;
        e.Cancel = true;
        if(_closing) return;
        _closing = true;
        _timer.Stop();
        _lifetime.Cancel();
        _action?.Cancel();
        await Task.Yield();
        Hide();
        try {
            if(_pending is not null) await _pending;
            await _render;
            await _service.DisposeAsync();
        } catch(Exception exception) {
            Qualarix.Design.Windowing.MessageWindow.Show(Qualarix.AppFirewall.Properties.Resources.OperationFailed, exception.Message);
        }
        // The keyed lists and token sources are disposed only after the awaited work has finished
        // using them.
        foreach(var disposable in (IDisposable[])[_programRows, _rateRows, _connectionRows, _changeRows,
            _detailRules, _detailDomains, _detailBlocked])
            disposable.Dispose();
        _action?.Dispose();
        _lifetime.Dispose();
        // Setting this first lets the repeated Close pass the check at the top and actually close
        // the window.
        _closeAllowed = true;
        Close();
    }
}
