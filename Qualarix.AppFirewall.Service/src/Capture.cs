using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Threading.Channels;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

/// <summary>
/// What the service sees of the network: blocked connections from WFP, and through ETW the domain
/// names programs look up (when asked for) and live traffic (only while a client holds the live
/// lease). Native callbacks only queue events; one worker resolves each program, names the
/// filter, journals, counts and hands the observation to the engine, so a slow signature check
/// never holds up a native thread. Errors are kept in Status.Error and capture keeps running.
/// </summary>
internal sealed class Capture : IAsyncDisposable
{
    // The engine returns at most the last 500; the rest is slack for bursts between status polls.
    private const int RecentLimit = 1000;
    private const int TotalsLimit = 4096;
    private const int NamesLimit = 8192;
    private readonly Journal _journal;
    private readonly Action<Observation> _onBlocked;
    private readonly Action<Observation> _onResolved;
    private readonly IdentityResolver _resolver = new();
    private readonly Channel<Observation> _events = Channel.CreateBounded<Observation>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _gate = new();
    private readonly Queue<Observation> _recent = new();
    private readonly Dictionary<string, (long Blocked, long Allowed)> _totals = new(StringComparer.OrdinalIgnoreCase);
    // Worker-only caches: filter id to its source text, and remote address to the last name
    // looked up for it.
    private readonly Dictionary<ulong, string> _filters = [];
    private readonly Dictionary<string, (string Domain, DateTimeOffset Time)> _names = new(StringComparer.OrdinalIgnoreCase);
    private WfpObserver? _wfp;
    private TraceObserver? _dns;
    private TraceObserver? _traffic;
    private Task? _worker;
    private Task? _maintenance;
    private bool _running;
    private bool _interval;
    private long _blocked;
    private long _observed;
    private long _epoch = DateTimeOffset.UtcNow.UtcTicks;
    private DateTimeOffset _since = DateTimeOffset.UtcNow;
    private volatile string _error = "";

    public Capture(Journal journal, Action<Observation> onBlocked, Action<Observation> onResolved)
    {
        _journal = journal;
        _onBlocked = onBlocked;
        _onResolved = onResolved;
    }

    /// <summary>
    /// Whether looked-up domains are written to the journal; they are still used for notices and
    /// to name destinations when off.
    /// </summary>
    public bool StoreDomains { get; set; }

    public CaptureStatus Status
    {
        get
        {
            lock (_gate)
            {
                string error = _error.Length > 0 ? _error
                    : _wfp?.Error is { Length: > 0 } wfp ? wfp
                    : _dns?.Error is { Length: > 0 } dns ? dns
                    : _traffic?.Error ?? "";
                return new CaptureStatus(_running, Interlocked.Read(ref _blocked), Interlocked.Read(ref _observed), error,
                    _since, _epoch, _traffic is not null);
            }
        }
    }

    public IEnumerable<Observation> Recent
    {
        get
        {
            lock (_gate) return [.. _recent];
        }
    }

    public ProgramTotal[] Totals
    {
        get
        {
            lock (_gate) return [.. _totals.Select(total => new ProgramTotal(total.Key, total.Value.Blocked, total.Value.Allowed))];
        }
    }

    /// <summary>
    /// A WFP failure (no rights, no filtering engine) is reported through Status.Error; domains
    /// and the engine's other work go on without it.
    /// </summary>
    public Task StartAsync(bool domains, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        WfpObserver wfp = new(Enqueue);
        try
        {
            wfp.Start();
            lock (_gate)
            {
                _wfp = wfp;
                _running = true;
            }
        }
        catch (Exception exception) when (exception is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            wfp.Dispose();
            _error = exception.Message;
        }
        SetDomains(domains);
        _worker = Task.Run(WorkAsync);
        _maintenance = MaintainAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts or stops the DNS trace; while blocked connections are captured, each change opens
    /// a new coverage interval with the matching description.
    /// </summary>
    public void SetDomains(bool on)
    {
        lock (_gate)
        {
            if (on && _dns is null)
            {
                _dns = Open(TraceObserver.Dns(Enqueue));
            }
            else if (!on && _dns is not null)
            {
                _dns.Dispose();
                _dns = null;
            }
            else if (_interval)
            {
                return;
            }
            if (!_running) return;
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (_interval) _journal.EndCapture(now);
                _journal.BeginCapture(_dns is null ? Strings.CaptureDescription : Strings.CaptureDescriptionWithDns, now);
                _interval = true;
            }
            catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
            {
                _error = Strings.RecordSaveFailedPrefix + exception.Message;
            }
        }
    }

    /// <summary>
    /// Live traffic is traced only while a client keeps renewing its lease; repeated calls while
    /// live do nothing.
    /// </summary>
    public void StartLive()
    {
        lock (_gate)
        {
            if (_traffic is not null) return;
            _traffic = Open(TraceObserver.Traffic(Enqueue));
        }
    }

    // A trace that cannot start is disposed and its failure kept for Status.Error.
    private TraceObserver? Open(TraceObserver observer)
    {
        try
        {
            observer.Start();
            return observer;
        }
        catch (Exception exception)
        {
            observer.Dispose();
            _error = exception.Message;
            return null;
        }
    }

    public void StopLive()
    {
        lock (_gate)
        {
            _traffic?.Dispose();
            _traffic = null;
        }
    }

    // Called on native threads: only queues.
    private void Enqueue(Observation observation) => _events.Writer.TryWrite(observation);

    private async Task WorkAsync()
    {
        try
        {
            await foreach (Observation observation in _events.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                try
                {
                    await ProcessAsync(observation).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _error = Strings.RecordSaveFailedPrefix + exception.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ProcessAsync(Observation observation)
    {
        CancellationToken token = _stop.Token;
        if (observation.Kind == "decision")
        {
            // A WFP drop names the program file only; it is attributed by path.
            ProcessIdentity identity = await _resolver.ResolveAsync(0, observation.Time, observation.Identity.Path, 0, token)
                .ConfigureAwait(false);
            observation = observation with { Identity = identity, Source = FilterSource(observation.FilterId), Domain = NameOf(observation.RemoteAddress) };
            Interlocked.Increment(ref _blocked);
            Keep(observation);
            Count(observation, blocked: true);
            await SaveAsync(() => _journal.AddBlockedAsync(observation, token)).ConfigureAwait(false);
            Hand(_onBlocked, observation, Strings.PromptHandlingFailedPrefix);
        }
        else
        {
            // Events after the lease ended are dropped: live traffic is counted only while leased.
            if (observation.Kind != "dns" && _traffic is null) return;
            (string path, long created) = ProcessSnapshot.Read(observation.Identity.Pid);
            ProcessIdentity identity = await _resolver.ResolveAsync(observation.Identity.Pid, observation.Time, path, created, token)
                .ConfigureAwait(false);
            if (observation.Kind == "dns")
            {
                Remember(observation.Domain, observation.RemoteAddress, observation.Time);
                observation = observation with { Identity = identity, Decision = Strings.ObservedResolution, Source = Strings.NoPacketContents };
                if (StoreDomains && identity.Path.Length > 0 && observation.Domain.Length > 0)
                    await SaveAsync(() => _journal.AddDomainAsync(identity.Path, observation.Domain, observation.Time, token))
                        .ConfigureAwait(false);
            }
            else
            {
                observation = observation with
                {
                    Identity = identity, Decision = Strings.BytesDontMeanAllowed, Source = Strings.NoPacketContents,
                    Domain = observation.Domain.Length > 0 ? observation.Domain : NameOf(observation.RemoteAddress)
                };
                Count(observation, blocked: false);
                if (identity.Path.Length > 0)
                    await SaveAsync(() => _journal.AddUsageAsync(identity.Path, observation.PackageSid,
                        observation.BytesSent, observation.BytesReceived, observation.Time, token)).ConfigureAwait(false);
            }
            Interlocked.Increment(ref _observed);
            Keep(observation);
        }
        if (observation.Identity.Path.Length > 0)
            Hand(_onResolved, observation, Strings.NewProgramNoticeFailedPrefix);
    }

    private void Count(Observation observation, bool blocked)
    {
        lock (_gate)
        {
            string key = observation.Identity.Path;
            if (key.Length == 0) return;
            // Counters restart rather than grow without bound; the new epoch tells clients to
            // drop samples taken against the old ones.
            if (!_totals.ContainsKey(key) && _totals.Count >= TotalsLimit)
            {
                _totals.Clear();
                _epoch = DateTimeOffset.UtcNow.UtcTicks;
            }
            (long blocks, long allows) = _totals.GetValueOrDefault(key);
            _totals[key] = blocked ? (blocks + 1, allows) : (blocks, allows + 1);
        }
    }

    private void Keep(Observation observation)
    {
        lock (_gate)
        {
            _recent.Enqueue(observation);
            while (_recent.Count > RecentLimit) _recent.Dequeue();
        }
    }

    private async Task SaveAsync(Func<Task> save)
    {
        try
        {
            await save().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or IOException
            or InvalidOperationException)
        {
            _error = Strings.RecordSaveFailedPrefix + exception.Message;
        }
    }

    private void Hand(Action<Observation> handler, Observation observation, string prefix)
    {
        try
        {
            handler(observation);
        }
        catch (Exception exception)
        {
            _error = prefix + exception.Message;
        }
    }

    /// <summary>
    /// The filter behind a drop, read once per id; a filter removed since the drop is named as
    /// gone.
    /// </summary>
    private string FilterSource(ulong id)
    {
        if (_filters.TryGetValue(id, out string? source)) return source;
        try
        {
            FilterInfo filter = _wfp?.GetFilter(id) ?? throw new Win32Exception();
            source = string.Format(CultureInfo.CurrentCulture, Strings.FilterSourceFormat, filter.Name, id);
        }
        catch (Exception exception) when (exception is Win32Exception or ArgumentException)
        {
            source = string.Format(CultureInfo.CurrentCulture, Strings.FilterGoneFormat, id);
        }
        if (_filters.Count >= TotalsLimit) _filters.Clear();
        _filters[id] = source;
        return source;
    }

    // Answers list one or more addresses; anything that is not an address is skipped.
    private void Remember(string domain, string addresses, DateTimeOffset time)
    {
        if (domain.Length == 0) return;
        if (_names.Count >= NamesLimit) _names.Clear();
        foreach (string address in addresses.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            if (IPAddress.TryParse(address, out IPAddress? parsed))
                _names[(parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4() : parsed).ToString()] = (domain, time);
        }
    }

    private string NameOf(string address) =>
        _names.TryGetValue(address, out var name)
            ? string.Format(CultureInfo.CurrentCulture, Strings.DomainObservedAtFormat, name.Domain,
                name.Time.ToString("u", CultureInfo.InvariantCulture))
            : "";

    /// <summary>
    /// Once a minute the open coverage interval is moved forward, so after a crash the journal
    /// shows capture running up to about the last minute.
    /// </summary>
    private async Task MaintainAsync()
    {
        using PeriodicTimer timer = new(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                try
                {
                    lock (_gate)
                    {
                        if (_interval) _journal.TouchCapture(DateTimeOffset.UtcNow);
                    }
                }
                catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                {
                    _error = Strings.CaptureMaintenanceFailedPrefix + exception.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Observers stop first so no callback queues into a finished worker; the coverage interval is
    /// closed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            _wfp?.Dispose();
            _dns?.Dispose();
            _traffic?.Dispose();
            _dns = null;
            _traffic = null;
            _running = false;
        }
        _events.Writer.TryComplete();
        _stop.Cancel();
        if (_worker is not null) await _worker.ConfigureAwait(false);
        if (_maintenance is not null) await _maintenance.ConfigureAwait(false);
        lock (_gate)
        {
            if (_interval)
            {
                try
                {
                    _journal.EndCapture(DateTimeOffset.UtcNow);
                }
                catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                {
                }
                _interval = false;
            }
        }
        _stop.Dispose();
    }
}
