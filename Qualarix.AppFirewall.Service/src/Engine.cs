/*
 * Runs the firewall service core. It loads the journal and saved state, starts traffic capture,
 * and serves RPC requests from clients over a named pipe. All rule changes go through one write
 * gate. Each change is journaled as prepared before it is written, then read back and marked
 * applied or uncertain. Capture callbacks turn outbound blocks into prompts and newly seen
 * programs into news, using the cached `_rules` snapshot. A maintenance loop expires temporary
 * allows, follows program updates and rereads the rules. `StartAsync` must run before requests
 * arrive, and `DisposeAsync` cancels `_stop` and awaits every task it started.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

internal sealed partial class Engine : IAsyncDisposable
{
	/// <summary>
	/// Each live status request pushes `_liveUntil` this far ahead, and the maintenance loop stops
	/// live capture once that moment passes.
	/// </summary>
	private static readonly TimeSpan LiveLease = TimeSpan.FromSeconds(15);
	private readonly Journal _journal = new();
	private readonly FirewallStore _firewall = new();
	private readonly PromptQueue _prompts = new();
	private readonly UpdateFollower _follower = new();
	private readonly TemporaryAllows _temporary = new();
	private readonly NewProgramWatcher _watcher = new();
	/// <summary>
	/// A single-permit semaphore used by `Serialized`, so that rule writes and the periodic reread
	/// never overlap.
	/// </summary>
	private readonly SemaphoreSlim _write = new(1);
	private readonly CancellationTokenSource _stop = new();
	/// <summary>
	/// Holds the connection tasks still running so that `DisposeAsync` can await them; the byte
	/// value is unused and the dictionary works as a concurrent set.
	/// </summary>
	private readonly ConcurrentDictionary<Task, byte> _connections = new();
	/// <summary>
	/// Persisted service settings; `LoadAsync` replaces this object, and each code path that
	/// changes it calls `Save`.
	/// </summary>
	private ServiceState _state = new();
	/// <summary>
	/// The result of `AskMode.Verify` for the latest snapshot; reset to empty when ask mode is
	/// turned off.
	/// </summary>
	private volatile string _askModeError = "";
	/// <summary>
	/// Set from a capture callback so that the maintenance loop runs `FollowUpdatesAsync` on its
	/// next tick instead of waiting for the one-minute interval.
	/// </summary>
	private volatile bool _followRequested;
	/// <summary>
	/// The message of the startup exception; status reports it through a stand-alone
	/// `CaptureStatus` while `_capture` is null.
	/// </summary>
	private string _initializationError = "";
	private Capture? _capture;
	/// <summary>
	/// The cached firewall rules, read by capture callbacks without the gate; null until a batch, a
	/// settings change or the first reread fills it.
	/// </summary>
	private volatile RuleSnapshot? _rules;
	private DateTimeOffset _liveUntil;
	private Task? _listener;
	private Task? _maintenance;
	/// <summary>
	/// The journal is initialized and reconciled against the firewall before state is loaded, and
	/// the watcher is then seeded with the programs the journal already knows.
	/// </summary>
	public async Task LoadAsync(CancellationToken token)
	{
		_journal.Initialize();
		await _journal.ReconcileAsync(_firewall, token).ConfigureAwait(false);
		_state = ServiceState.Load();
		_watcher.Load(_journal.KnownPrograms());
	}
	public async Task StartAsync()
	{
		try
		{
			await LoadAsync(_stop.Token).ConfigureAwait(false);
			// `StoreDomains` follows only `RecordDomains`, but capture starts with domain
			// resolution when new-program notices are on as well, because `OnResolved` needs
			// domains to build news.
			_capture = new Capture(_journal, OnBlocked, OnResolved) { StoreDomains = _state.RecordDomains };
			await _capture.StartAsync(_state.RecordDomains || _state.NotifyNewPrograms, _stop.Token)
				.ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// The failure is kept instead of rethrown so that the listener and maintenance loop
			// still start and clients can read the error; a cancellation is not caught and leaves
			// both unstarted.
			_initializationError = exception.Message;
		}
		_listener = ListenAsync();
		_maintenance = MaintainAsync();
	}
	/// <summary>
	/// Built fresh on each read, so it reflects the current state, the ask-mode error and the
	/// lockdown status of the cached rules.
	/// </summary>
	private ServiceSettings Settings => new(
		_state.AskMode is not null,
		_state.RecordDomains,
		_askModeError,
		Lockdown.IsOn(_rules),
		_state.NotifyNewPrograms,
		_state.KnownSeeded);
	/// <summary>
	/// Each loop pass creates one server instance, waits for a client and hands it to `ServeAsync`,
	/// so several clients are served at the same time.
	/// </summary>
	private async Task ListenAsync()
	{
		// Protected ACL without inheritance: only SYSTEM and administrators get full control;
		// signed-in users can read and write data but cannot change the pipe's security.
		// Off Windows pipes carry no ACL, so the pipe is created without one.
		PipeSecurity? security = OperatingSystem.IsWindows() ? new() : null;
		security?.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
		security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
			PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
		security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
			PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
		security?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
			PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
				| PipeAccessRights.WriteAttributes | PipeAccessRights.Synchronize,
			System.Security.AccessControl.AccessControlType.Allow));
		// A new instance is needed for every client because one `NamedPipeServerStream` serves a
		// single connection.
		while (!_stop.IsCancellationRequested)
		{
			// The plain constructor is used off Windows, where `security` is null; the ACL factory
			// is given 0 for both buffer sizes.
			NamedPipeServerStream pipe = security is null ? new("Qualarix.AppFirewall.Service.v1", PipeDirection.InOut,
				NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)
				: NamedPipeServerStreamAcl.Create(
				"Qualarix.AppFirewall.Service.v1", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
				PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
			try
			{
				await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// This instance never connected, so `ServeAsync` never took it over and it is
				// disposed here.
				await pipe.DisposeAsync().ConfigureAwait(false);
				break;
			}
			Task connection = ServeAsync(pipe);
			_connections[connection] = 0;
			// The continuation removes the finished task, so the set holds only live connections;
			// it is added first, so the removal cannot come before the insert.
			_ = connection.ContinueWith(done => _connections.TryRemove(done, out _), TaskScheduler.Default);
		}
	}
	/// <summary>
	/// Reads `UiCulture` from a hello body. It returns null if the body is not a JSON object, the
	/// name is empty, the JSON is invalid, or the culture is not predefined, since the second
	/// argument restricts lookup to predefined cultures.
	/// </summary>
	internal static CultureInfo? ClientCulture(RpcRequest request)
	{
		try
		{
			string? name = request.Data.ValueKind == JsonValueKind.Object
				? JsonSerializer.Deserialize<HelloRequest>(request.Data, DataJson.Options)?.UiCulture
				: null;
			return string.IsNullOrEmpty(name) ? null : CultureInfo.GetCultureInfo(name, true);
		}
		catch (Exception exception) when (exception is JsonException or CultureNotFoundException)
		{
			return null;
		}
	}
	/// <summary>
	/// Dispatches one request by method name. Here `authorized` only limits the status detail, and
	/// `plans` carries previews from "plan" to "apply". An unknown method throws `IOException`.
	/// </summary>
	internal async Task<object> HandleAsync(RpcRequest request, Dictionary<string, ChangePlan> plans, bool authorized)
	{
		CancellationToken token = _stop.Token;
		switch (request.Method)
		{
			case "hello":
				return new HelloResponse(ServiceIdentity.Build);
			case "status":
			{
				if (!authorized)
				{
					// Callers that are not authorized get capture status and settings, with no
					// observations or totals, and the final flag set to false.
					return new StatusResponse(_capture?.Status ?? new CaptureStatus(false, 0, 0, _initializationError, DateTimeOffset.UtcNow, 0, false), [], [],
						Settings, false);
				}
				StatusRequest? options = request.Data.ValueKind == JsonValueKind.Object
					? JsonSerializer.Deserialize<StatusRequest>(request.Data, DataJson.Options)
					: null;
				if (options?.Live == true && _capture is not null)
				{
					// A live request only extends the lease; live capture continues until the
					// maintenance loop sees the lease pass.
					_liveUntil = DateTimeOffset.UtcNow + LiveLease;
					_capture.StartLive();
				}
				// Returns at most the last 500 observations, each copied with `Raw` cleared.
				Observation[] recent = _capture?.Recent.TakeLast(500)
					.Select(observation => observation with { Raw = "" }).ToArray() ?? [];
				return new StatusResponse(
					_capture?.Status ?? new CaptureStatus(false, 0, 0, _initializationError, DateTimeOffset.UtcNow, 0, false),
					recent, _capture?.Totals ?? [], Settings, true);
			}
			case "settings":
			{
				SettingsRequest input = JsonSerializer.Deserialize<SettingsRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.SettingsRequestEmpty);
				return await ChangeSettingsAsync(input, token).ConfigureAwait(false);
			}
			case "prompts":
			{
				PromptsRequest? options = request.Data.ValueKind == JsonValueKind.Object
					? JsonSerializer.Deserialize<PromptsRequest>(request.Data, DataJson.Options)
					: null;
				// A long poll: it waits up to 25 seconds for the prompt queue to move past the
				// client's version, using -1 when the client sent none.
				return await _prompts.WaitAsync(options?.Version ?? -1, TimeSpan.FromSeconds(25), token).ConfigureAwait(false);
			}
			case "seedKnown":
			{
				SeedRequest input = JsonSerializer.Deserialize<SeedRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.RequestEmpty);
				// At most 20,000 keys are accepted from one request; the watcher returns the keys
				// that are passed to the journal.
				await _journal.AddKnownAsync(_watcher.Seed(input.Keys.Take(20_000)), token).ConfigureAwait(false);
				// `KnownSeeded` is saved only on the first seed, so repeated seeds do not rewrite
				// state.
				if (!_state.KnownSeeded)
				{
					_state.KnownSeeded = true;
					_state.Save();
				}
				return true;
			}
			case "allowOnce":
			{
				DismissRequest input = JsonSerializer.Deserialize<DismissRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.RequestEmpty);
				// The prompt is looked up before the gate and dismissed only after the allow is
				// written, so a failed write leaves it pending.
				Prompt pending = _prompts.Find(input.Key) ?? throw new IOException(Strings.PromptAlreadyHandled);
				_ = await Serialized(async () =>
				{
					// Uses the cached rules when they exist; otherwise it reads the firewall while
					// holding the gate.
					RuleSnapshot snapshot = _rules ?? await _firewall.ReadAsync(token).ConfigureAwait(false);
					return (await BatchAsync([_temporary.Allow(pending, snapshot)]).ConfigureAwait(false)).Item1;
				}, token).ConfigureAwait(false);
				_prompts.Dismiss(input.Key, false);
				return true;
			}
			case "dismiss":
			{
				DismissRequest input = JsonSerializer.Deserialize<DismissRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.RequestEmpty);
				_prompts.Dismiss(input.Key, input.Later);
				return true;
			}
			case "plan":
				// Planning only reads the rules, so it runs outside the gate, while "apply" takes
				// the gate.
				return await PlanAsync(request, plans, token).ConfigureAwait(false);
			case "apply":
				return await Serialized(() => ApplyAsync(request, plans), token).ConfigureAwait(false);
			case "batch":
			{
				BatchRequest input = JsonSerializer.Deserialize<BatchRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.BatchRequestEmpty);
				return await Serialized(async () => (await BatchAsync(input.Changes).ConfigureAwait(false)).Item1, token)
					.ConfigureAwait(false);
			}
			case "history":
			{
				HistoryRequest input = JsonSerializer.Deserialize<HistoryRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.HistoryRequestEmpty);
				// Both history queries are capped at 500 journal entries from the given starting
				// point.
				return _journal.History(input.Since, 500);
			}
			case "program":
			{
				ProgramHistoryRequest input = JsonSerializer.Deserialize<ProgramHistoryRequest>(request.Data, DataJson.Options)
					?? throw new IOException(Strings.ProgramHistoryRequestEmpty);
				return _journal.ProgramHistory(input.Path, input.Since, 500);
			}
			case "coverage":
				return _journal.Coverage();
			default:
				throw new IOException(Strings.UnknownServiceRequest);
		}
	}
	/// <summary>
	/// All rule writes, and the periodic reread, go through this one-at-a-time gate; callers must
	/// not nest it, as the semaphore is not reentrant.
	/// </summary>
	private async Task<T> Serialized<T>(Func<Task<T>> action, CancellationToken token)
	{
		await _write.WaitAsync(token).ConfigureAwait(false);
		try
		{
			return await action().ConfigureAwait(false);
		}
		finally
		{
			// The release sits in `finally` so a throwing action cannot keep the gate held and
			// block every later write.
			_write.Release();
		}
	}
	/// <summary>
	/// The whole change runs inside the gate, so the ask-mode and lockdown helpers it calls use
	/// `BatchAsync` directly and must not call `Serialized`.
	/// </summary>
	private Task<ServiceSettings> ChangeSettingsAsync(SettingsRequest request, CancellationToken token) => Serialized(async () =>
	{
		// Null means leave the value unchanged, and state is saved only when a supplied value
		// differs. For example, `RecordDomains=true` while it is already true, with
		// `NotifyNewPrograms` null, saves nothing.
		if ((request.RecordDomains != null && request.RecordDomains != _state.RecordDomains)
			|| (request.NotifyNewPrograms != null && request.NotifyNewPrograms != _state.NotifyNewPrograms))
		{
			_state.RecordDomains = request.RecordDomains ?? _state.RecordDomains;
			_state.NotifyNewPrograms = request.NotifyNewPrograms ?? _state.NotifyNewPrograms;
			_state.Save();
			if (_capture is not null)
			{
				_capture.StoreDomains = _state.RecordDomains;
				_capture.SetDomains(_state.RecordDomains || _state.NotifyNewPrograms);
			}
		}
		// A null `AskMode` leaves ask mode alone; enabling or disabling returns early if it is
		// already in that state.
		if (request.AskMode == true)
		{
			await EnableAskModeAsync(token).ConfigureAwait(false);
		}
		else if (request.AskMode == false)
		{
			await DisableAskModeAsync(token).ConfigureAwait(false);
		}
		// Lockdown runs after any ask-mode change, so it reads the rules that change produced.
		if (request.Lockdown is bool locked)
			await SetLockdownAsync(locked, token).ConfigureAwait(false);
		return Settings;
	}, token);
	private async Task SetLockdownAsync(bool locked, CancellationToken token)
	{
		RuleSnapshot snapshot = await _firewall.ReadAsync(token).ConfigureAwait(false);
		FirewallChange[] changes = locked
			? Lockdown.Enable(snapshot)
			: Lockdown.Disable(snapshot);
		// With nothing to change, the snapshot just read becomes the cache; otherwise the snapshot
		// returned by the batch does.
		_rules = changes.Length > 0
			? (await BatchAsync(changes).ConfigureAwait(false)).Item2
			: snapshot;
		// Pending prompts are cleared when lockdown turns on, and `OnBlocked` offers none while it
		// stays on.
		if (locked)
			_prompts.Clear();
	}
	/// <summary>
	/// Removes lockdown changes and expired temporary allows in one batch, using a fresh
	/// `TemporaryAllows` and no cancellation token, without taking the write gate.
	/// </summary>
	public async Task RemoveTransientRulesAsync()
	{
		RuleSnapshot snapshot = await _firewall.ReadAsync(CancellationToken.None).ConfigureAwait(false);
		FirewallChange[] changes = [.. Lockdown.Disable(snapshot), .. new TemporaryAllows().Expired(snapshot)];
		if (changes.Length > 0)
			await BatchAsync(changes).ConfigureAwait(false);
	}
	private async Task EnableAskModeAsync(CancellationToken token)
	{
		if (_state.AskMode is not null) return;
		RuleSnapshot snapshot = await _firewall.ReadAsync(token).ConfigureAwait(false);
		// The original outbound settings are saved before anything changes, so the restore path in
		// `DisableAskModeAsync` has them even if a later step fails.
		_state.AskMode = new AskModeState { Since = DateTimeOffset.UtcNow, Original = AskMode.Originals(snapshot) };
		_state.Save();
		try
		{
			// Base rules are added first, and the outbound default switches to block only
			// afterwards, with no cancellation token, so the switch cannot be cut off by
			// cancellation.
			FirewallChange[] baseRules = AskMode.CreateBaseRules(snapshot);
			if (baseRules.Length > 0)
				snapshot = (await BatchAsync(baseRules).ConfigureAwait(false)).Item2;
			snapshot = await _firewall.SetOutboundAsync(
				AskMode.BlockAll(snapshot), CancellationToken.None).ConfigureAwait(false);
			_rules = snapshot;
			_askModeError = AskMode.Verify(snapshot);
			_prompts.Clear();
		}
		catch
		{
			// On any failure, including cancellation, the saved originals are restored and the
			// base rules removed before the error is rethrown.
			await DisableAskModeAsync(CancellationToken.None).ConfigureAwait(false);
			throw;
		}
	}
	public async Task DisableAskModeAsync(CancellationToken token)
	{
		if (_state.AskMode is null) return;
		// Outbound settings are restored first and then the base rules are removed. `AskMode` is
		// cleared and saved only after both succeed, so a failure leaves ask mode recorded for
		// another try.
		RuleSnapshot snapshot = await _firewall.SetOutboundAsync(_state.AskMode.Original, token).ConfigureAwait(false);
		FirewallChange[] removals = AskMode.RemoveBaseRules(snapshot);
		if (removals.Length > 0)
			snapshot = (await BatchAsync(removals).ConfigureAwait(false)).Item2;
		_state.AskMode = null;
		_state.Save();
		_rules = snapshot;
		_askModeError = "";
		_prompts.Clear();
	}
	private void OnBlocked(Observation observation)
	{
		// Only outbound blocks in ask mode create prompts, and none are created while lockdown is
		// on.
		if (_state.AskMode is null || observation.Direction != "Outbound" || Lockdown.IsOn(_rules)) return;
		string path = observation.Identity.Path;
		string package = observation.PackageSid;
		// Unpackaged programs are skipped if their path is not fully qualified or is the shell's
		// or the service's own executable.
		if (package.Length == 0 && (
			!Path.IsPathFullyQualified(path)
			|| path.Equals(ServiceIdentity.ShellPath, StringComparison.OrdinalIgnoreCase)
			|| path.Equals(ServiceIdentity.ServicePath, StringComparison.OrdinalIgnoreCase)))
			return;
		if (observation.RemoteAddress is "127.0.0.1" or "::1") return;
		// An enabled outbound rule already covering the package SID, or the program path compared
		// case-insensitively, means no prompt is made.
		if ((_rules?.Rules ?? []).Any(rule => rule.Enabled && rule.Direction == "Outbound"
			&& (package.Length > 0
				? rule.Package.Equals(package, StringComparison.OrdinalIgnoreCase)
				: rule.Program.Equals(path, StringComparison.OrdinalIgnoreCase))))
			return;
		// If the path looks like a new version of a program that already has a rule, and the
		// follower has not refused it, an update-follow is requested instead of a prompt.
		if (package.Length == 0 && !_follower.Refused(path)
			&& UpdateFollower.IsNewVersionOfIntent(_rules, path))
		{
			_followRequested = true;
			return;
		}
		// First-seen and last-seen both start at the observation time, with a count of 1.
		_prompts.Offer(new Prompt(path, package, observation.RemoteAddress,
			observation.RemotePort, observation.Protocol,
			observation.Time, observation.Time, 1));
	}
	private void OnResolved(Observation observation)
	{
		string path = observation.Identity.Path;
		// The predicate decides whether a program becomes news: notices are on, known programs are
		// seeded, ask mode and lockdown are off, and the program has no outbound rule.
		var (key, news) = _watcher.Observe(path,
			() => _state.NotifyNewPrograms && _state.KnownSeeded
				&& _state.AskMode is null && !Lockdown.IsOn(_rules) && !HasOutboundRule(path));
		if (key is null) return;
		// Fire-and-forget; `RememberAsync` swallows IO, cancellation and SQLite errors, so the
		// callback never waits on the journal.
		_ = RememberAsync(key);
		if (news)
			_prompts.AddNews(new(path, Journal.DomainName(observation.Domain), observation.Time));
	}
	private async Task RememberAsync(string key)
	{
		try
		{
			await _journal.AddKnownAsync([key], _stop.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is
			IOException or OperationCanceledException or Microsoft.Data.Sqlite.SqliteException)
		{
		}
	}
	private bool HasOutboundRule(string path)
	{
		// For a packaged app, the family name from the path yields a package SID so that package
		// rules also count; an empty family compares only the path. Disabled rules count here.
		string family = PackageIdentity.FamilyNameFromPath(path);
		string package = family.Length > 0 ? PackageIdentity.Sid(family) : "";
		return (_rules?.Rules ?? []).Any(rule => rule.Direction == "Outbound" && (
			rule.Program.Equals(path, StringComparison.OrdinalIgnoreCase)
			|| package.Length > 0 && rule.Package.Equals(package, StringComparison.OrdinalIgnoreCase)));
	}
	/// <summary>
	/// Runs every five seconds. It stops an expired live lease, sweeps temporary allows every 10
	/// seconds, follows updates every minute or on request, and rereads rules every 5 minutes, or 1
	/// minute after a failed read.
	/// </summary>
	private async Task MaintainAsync()
	{
		DateTimeOffset nextConfiguration = DateTimeOffset.MinValue;
		DateTimeOffset nextFollow = DateTimeOffset.MinValue;
		DateTimeOffset nextExpiry = DateTimeOffset.MinValue;
		// This forces one expiry sweep once rules are known, even when `_temporary` tracks no
		// allows.
		bool startupSweep = false;
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
		try
		{
			// The do-while runs the first pass immediately, before the first timer tick.
			do
			{
				if (_capture is not null && DateTimeOffset.UtcNow > _liveUntil)
					_capture.StopLive();
				if ((_temporary.Any || !startupSweep) && DateTimeOffset.UtcNow >= nextExpiry
					&& _rules is { } expirySnapshot)
				{
					startupSweep = true;
					await ExpireTemporaryAsync(expirySnapshot).ConfigureAwait(false);
					nextExpiry = DateTimeOffset.UtcNow.AddSeconds(10);
				}
				if (_followRequested || DateTimeOffset.UtcNow >= nextFollow)
				{
					_followRequested = false;
					await FollowUpdatesAsync().ConfigureAwait(false);
					nextFollow = DateTimeOffset.UtcNow.AddMinutes(1);
				}
				// `continue` jumps to the loop condition, so the pass ends and the loop waits for
				// the next tick.
				if (DateTimeOffset.UtcNow < nextConfiguration) continue;
				try
				{
					// The reread waits at the write gate, so it cannot end after, and overwrite, a
					// batch or settings change that was still running when it began.
					RuleSnapshot snapshot = await Serialized(() => _firewall.ReadAsync(_stop.Token), _stop.Token)
						.ConfigureAwait(false);
					_rules = snapshot;
					// The ask-mode check is redone against each fresh read, and cleared when ask
					// mode is off.
					_askModeError = _state.AskMode is null ? "" : AskMode.Verify(snapshot);
					nextConfiguration = DateTimeOffset.UtcNow.AddMinutes(5);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					// After a failed reread, the next attempt comes after one minute instead of
					// five.
					nextConfiguration = DateTimeOffset.UtcNow.AddMinutes(1);
				}
			}
			while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
		}
		catch (OperationCanceledException) when (_stop.IsCancellationRequested)
		{
		}
	}
	/// <summary>
	/// IO and access errors are swallowed here, and the sweep tries again 10 seconds later on a
	/// later pass.
	/// </summary>
	private async Task ExpireTemporaryAsync(RuleSnapshot snapshot)
	{
		try
		{
			FirewallChange[] expired = _temporary.Expired(snapshot);
			if (expired.Length > 0)
				await Serialized(() => BatchAsync(expired), _stop.Token)
					.ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}
	/// <summary>
	/// Plans from the cached rules, reading file signatures through `SignatureReader`; it does
	/// nothing until rules are cached.
	/// </summary>
	private async Task FollowUpdatesAsync()
	{
		RuleSnapshot? snapshot = _rules;
		if (snapshot is null) return;
		try
		{
			FirewallChange[] changes = await _follower.PlanAsync(
				snapshot, SignatureReader.ReadAsync, _stop.Token).ConfigureAwait(false);
			if (changes.Length > 0)
				await Serialized(() => BatchAsync(changes), _stop.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
		}
	}
	/// <summary>
	/// Builds a preview that restores a journaled change, edits an existing editable rule, or
	/// creates a new rule under a fresh id.
	/// </summary>
	private async Task<ChangePlan> PlanAsync(RpcRequest request, Dictionary<string, ChangePlan> plans, CancellationToken token)
	{
		PlanRequest input = JsonSerializer.Deserialize<PlanRequest>(request.Data, DataJson.Options)
			?? throw new IOException(Strings.PlanEmpty);
		// The edit is validated up front unless the request only toggles `Enabled`.
		if (!input.EnabledOnly) input.Edit?.Validate();
		RuleSnapshot snapshot = await _firewall.ReadAsync(token).ConfigureAwait(false);
		RuleData? original = null;
		RuleEdit? desired = input.Edit;
		bool enabledOnly = input.EnabledOnly;
		string ruleId = input.RuleId;
		if (input.RestoreId is not null)
		{
			// A restore needs a finished record, and the current rule must hash the same as the
			// record's `After`. The desired state becomes the record's `Before`, where null
			// deletes the rule.
			ChangeRecord record = _journal.FindChange(input.RestoreId) ?? throw new IOException(Strings.ChangeRecordNotFound);
			if (record.State is not ("applied" or "recovered" or "uncertain"))
				throw new IOException(Strings.UnfinishedRecordCheckRules);
			ruleId = record.RuleId;
			original = snapshot.Rules.SingleOrDefault(r => r.Id == ruleId && r.Editable);
			if (DataJson.Hash(original) != DataJson.Hash(record.After))
				throw new IOException(Strings.RecordOutdated);
			desired = record.Before is null ? null : RuleEdit.From(record.Before);
			enabledOnly = record.EnabledOnly;
		}
		else if (ruleId.Length > 0)
		{
			original = snapshot.Rules.SingleOrDefault(r => r.Id == ruleId && r.Editable)
				?? throw new IOException(Strings.OnlyLocalRulesEditable);
		}
		else if (desired is null)
		{
			throw new IOException(Strings.NewRuleEmpty);
		}
		else
		{
			ruleId = "qualarix-app-firewall-" + Guid.NewGuid().ToString("N");
		}
		// An enable-only plan must match the original in every field except `Enabled`. For
		// example, enabling a disabled rule passes, but also changing its port throws.
		if (enabledOnly && (original is null || desired is null || (RuleEdit.From(original) with
		{ Enabled = desired.Enabled }).Canonical() != desired.Canonical()))
			throw new IOException(Strings.EnableRequestChangedFields);
		// Full edits of an existing rule are allowed only for the listed protocols and a non-empty
		// program path.
		if (!enabledOnly && original is not null && desired is not null
			&& (original.Protocol is not ("TCP" or "UDP" or "Any" or "ICMPv4" or "ICMPv6") || original.Program.Length == 0))
			throw new IOException(Strings.RuleNotRepresentable);
		ChangePlan plan = new(Guid.NewGuid().ToString("N"), snapshot.Fingerprint, ruleId, original, desired, input.RestoreId, enabledOnly);
		// Clearing first means only the most recent preview can be applied.
		plans.Clear();
		plans[plan.Id] = plan;
		return plan;
	}
	private async Task<ChangeRecord> ApplyAsync(RpcRequest request, Dictionary<string, ChangePlan> plans)
	{
		string id = request.Data.GetString() ?? "";
		// Removing the plan makes it single-use, and the fingerprint check below rejects it if the
		// rules changed since the preview.
		if (!plans.Remove(id, out ChangePlan? approved))
			throw new IOException(Strings.PlanMissingOrDone);
		RuleSnapshot current = await _firewall.ReadAsync(CancellationToken.None).ConfigureAwait(false);
		if (current.Fingerprint != approved.SnapshotFingerprint)
			throw new IOException(Strings.PreviewOutdated);
		ChangeRecord record = new(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "prepared",
			approved.RuleId, approved.Before, approved.Desired, null, "",
			approved.RestoreId, approved.EnabledOnly);
		// The prepared record is journaled before the write, so an interrupted write still leaves
		// a trace.
		await _journal.SaveChangeAsync(record, CancellationToken.None).ConfigureAwait(false);
		try
		{
			RuleSnapshot after = await _firewall.ApplyAsync(approved.RuleId, approved.Before, approved.Desired,
				CancellationToken.None, approved.EnabledOnly).ConfigureAwait(false);
			_rules = after;
			RuleData? actual = after.Rules.SingleOrDefault(r => r.Id == approved.RuleId && r.Editable);
			// The rule is read back and compared in canonical form; a mismatch counts as a failed
			// write.
			if (approved.Desired is not null && (actual is null || RuleEdit.From(actual).Canonical() != approved.Desired.Canonical()))
				throw new IOException(Strings.ResultDiffersFromPreview);
			if (approved.Desired is null && actual is not null)
				throw new IOException(Strings.RuleStillExists);
			record = record with { State = "applied", After = actual };
			await _journal.SaveChangeAsync(record, CancellationToken.None).ConfigureAwait(false);
			return record;
		}
		catch (Exception exception)
		{
			try
			{
				// After a failure the rule is read again so that the uncertain record holds its
				// real state; if that read fails too, its message is kept instead.
				RuleSnapshot check = await _firewall.ReadAsync(CancellationToken.None).ConfigureAwait(false);
				record = record with { After = check.Rules.SingleOrDefault(r => r.Id == approved.RuleId && r.Editable) };
			}
			catch (Exception check) { record = record with { Error = check.Message }; }
			record = record with { State = "uncertain", Error = exception.Message + " " + record.Error };
			await _journal.SaveChangeAsync(record, CancellationToken.None).ConfigureAwait(false);
			throw new IOException(Strings.WriteUnconfirmed + exception.Message, exception);
		}
	}
	private async Task<(BatchResult, RuleSnapshot)> BatchAsync(FirewallChange[]? changes)
	{
		// A batch must hold 1 to 80 changes, so 0 or 81 changes throw.
		if (changes is null || changes.Length is > 80 or 0)
			throw new IOException(Strings.BatchRuleCountInvalid);
		foreach (FirewallChange change in changes) change.Edit?.Validate();
		// Each change gets its own prepared record, and all of them are journaled before the
		// firewall is touched.
		ChangeRecord[] prepared = [.. changes.Select(change => new ChangeRecord(
			Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "prepared",
			change.Id, change.Before, change.Edit, null, "", null, change.EnabledOnly))];
		foreach (ChangeRecord record in prepared)
			await _journal.SaveChangeAsync(record, CancellationToken.None).ConfigureAwait(false);
		List<ChangeRecord> applied = [];
		try
		{
			RuleSnapshot after = await _firewall.ApplyManyAsync(changes, CancellationToken.None).ConfigureAwait(false);
			_rules = after;
			for (int index = 0; index < changes.Length; index++)
			{
				FirewallChange change = changes[index];
				// Read-back runs in the same order as `prepared`, which is what lets the catch
				// skip exactly `applied.Count` records.
				RuleData? actual = after.Rules.SingleOrDefault(rule => rule.Id == change.Id && rule.Editable);
				if (change.Edit is not null && (actual is null || RuleEdit.From(actual).Canonical() != change.Edit.Canonical()))
					throw new IOException(Strings.ResultDiffersFromPreviewPrefix + change.Id);
				if (change.Edit is null && actual is not null)
					throw new IOException(Strings.RuleStillExistsPrefix + change.Id);
				ChangeRecord done = prepared[index] with { State = "applied", After = actual };
				await _journal.SaveChangeAsync(done, CancellationToken.None).ConfigureAwait(false);
				applied.Add(done);
			}
			return (new BatchResult([.. applied]), after);
		}
		catch (Exception exception)
		{
			// Records already read back and journaled as applied stay so; only the rest are uncertain.
			foreach (ChangeRecord record in prepared.Skip(applied.Count))
			{
				ChangeRecord failed = record with { State = "uncertain", Error = exception.Message };
				await _journal.SaveChangeAsync(failed, CancellationToken.None).ConfigureAwait(false);
			}
			throw new IOException(Strings.WriteUnconfirmed + exception.Message, exception);
		}
	}
	/// <summary>
	/// Cancels first, then awaits the listener, the maintenance loop and the open connections, and
	/// only then disposes the capture, the journal, the gate and the token source those tasks used.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		_stop.Cancel();
		if (_listener is not null) await _listener.ConfigureAwait(false);
		if (_maintenance is not null) await _maintenance.ConfigureAwait(false);
		await Task.WhenAll(_connections.Keys).ConfigureAwait(false);
		if (_capture is not null) await _capture.DisposeAsync().ConfigureAwait(false);
		_journal.Dispose();
		_write.Dispose();
		_stop.Dispose();
	}
}
