using System.Diagnostics;
using System.Net;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service;
using Qualarix.Tests.Core;

namespace Qualarix.Tests.Service;

/// <summary>
/// Blocked connections, domains and live traffic through Engine and Capture, with events written
/// to the stubs/win32 stand-ins' file.
/// </summary>
[Collection(NetSecurityStandIn.Name)]
public sealed class CaptureTests : IDisposable
{
    private readonly ServiceSandbox _sandbox = new();
    private readonly CancellationToken _token = CancellationToken.None;
    /// <summary>
    /// The test process's own executable; events sent with this process id are attributed to it.
    /// </summary>
    private static readonly string Self = Environment.ProcessPath!;

    public void Dispose() => _sandbox.Dispose();

    private Task<StatusResponse> StatusAsync(Engine engine, bool live = false) =>
        _sandbox.Call<StatusResponse>(engine, "status", new StatusRequest(live));

    private async Task<long> BlockedAsync(Engine engine) => (await StatusAsync(engine)).Capture.Blocked;

    /// <summary>
    /// Ask mode is reported as overridden once the maintenance loop's first read of the rules is
    /// in (no profile blocks here), so that read can no longer replace a later snapshot.
    /// </summary>
    private async Task AskModeStartedAsync(Engine engine)
    {
        await engine.StartAsync();
        await ServiceSandbox.Until(async () => (await StatusAsync(engine)).Settings.AskModeError.Length > 0);
    }

    [Fact]
    public async Task BlockedConnectionIsJournaledCountedAndNamedByItsFilter()
    {
        await using Engine engine = new();
        await engine.StartAsync();
        string remote = ServiceSandbox.Remote();
        // Registering a named filter first lets the following block's Source start with that name.
        _sandbox.Event("filter id=70001 name=\"Block curl\"");
        _sandbox.Block("/usr/bin/curl", remote);
        // Capture handles events asynchronously, so the test polls the blocked count instead of
        // checking at once.
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 1);

        StatusResponse status = await StatusAsync(engine);
        Assert.True(status.Capture.Running);
        Observation seen = Assert.Single(status.Recent);
        Assert.Equal(("decision", "/usr/bin/curl", remote, 443, "Outbound"),
            (seen.Kind, seen.Identity.Path, seen.RemoteAddress, seen.RemotePort, seen.Direction));
        Assert.StartsWith("Block curl", seen.Source);
        // The total for curl is one block and no traffic.
        Assert.Equal(new ProgramTotal("/usr/bin/curl", 1, 0), Assert.Single(status.Totals));

        // History for the last hour must hold the block with the same Source, and the per-program
        // query finds it for curl only.
        DateTimeOffset hour = DateTimeOffset.UtcNow.AddHours(-1);
        BlockedEvent stored = Assert.Single((await _sandbox.Call<HistoryResponse>(engine, "history", new HistoryRequest(hour))).Blocked);
        Assert.Equal(seen.Source, stored.Event.Source);
        Assert.Single((await _sandbox.Call<ProgramHistoryResponse>(engine, "program", new ProgramHistoryRequest("/usr/bin/curl", hour))).Blocked);
        Assert.Empty((await _sandbox.Call<ProgramHistoryResponse>(engine, "program", new ProgramHistoryRequest("/usr/bin/wget", hour))).Blocked);
        Assert.Contains("Blocked connections", await _sandbox.Call<string>(engine, "coverage"));
    }

    [Fact]
    public async Task AskModeBlocksBecomePromptsAndAllowOnceLastsWhileTheProgramRuns()
    {
        // Saving a state with ask mode on before the engine starts makes the engine start in ask
        // mode.
        new ServiceState { AskMode = new AskModeState { Since = DateTimeOffset.UtcNow } }.Save();
        // A copy of sleep of this test's own, so no other process on the machine runs the program.
        string program = Path.Combine(_sandbox.Folder.FullName, "sleeper");
        File.Copy("/bin/sleep", program);
        File.SetUnixFileMode(program, File.GetUnixFileMode("/bin/sleep"));
        using Process sleeper = Process.Start(program, "60");
        await using Engine engine = new();
        await AskModeStartedAsync(engine);
        // An enabled outbound rule covers wget, so its block is not asked about.
        await _sandbox.Call<BatchResult>(engine, "batch", new BatchRequest([
            new FirewallChange("wget", null, ServiceSandbox.Edit("Wget", "/usr/bin/wget"))]));
        _sandbox.Block(program, ServiceSandbox.Remote());
        _sandbox.Block("/usr/bin/curl", IPAddress.Loopback.ToString());
        _sandbox.Block("/usr/bin/wget", ServiceSandbox.Remote());
        // Three blocks arrive: the running sleeper copy, curl to loopback, and wget under its
        // allow rule. Only the first should prompt.
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 3);

        // Version -1 asks for the current prompts without waiting.
        PromptsResponse prompts = await _sandbox.Call<PromptsResponse>(engine, "prompts", new PromptsRequest(-1));
        Prompt prompt = Assert.Single(prompts.Prompts);
        Assert.Equal(program, prompt.Path);

        // Allow once adds a temporary firewall rule for the program, looked up by its derived rule
        // id.
        await _sandbox.Call<bool>(engine, "allowOnce", new DismissRequest(program, false));
        string rule = TemporaryAllows.RuleId(program);
        Assert.Equal(program, (await _sandbox.Firewall.ReadAsync(_token)).Rules.Single(r => r.Id == rule).Program);
        // A stale version is answered at once, without the long wait.
        Stopwatch wait = Stopwatch.StartNew();
        prompts = await _sandbox.Call<PromptsResponse>(engine, "prompts", new PromptsRequest(prompts.Version));
        Assert.True(wait.Elapsed < TimeSpan.FromSeconds(5));
        // Allowing once also clears that program's prompt.
        Assert.Empty(prompts.Prompts);

        // Once the program exits, the temporary rule is removed, so the poll waits longer for the
        // maintenance pass.
        sleeper.Kill();
        await sleeper.WaitForExitAsync();
        await ServiceSandbox.Until(async () => (await _sandbox.Firewall.ReadAsync(_token)).Rules.All(r => r.Id != rule), 25);
    }

    [Fact]
    public async Task DismissedLaterStaysQuietAndLockdownSilencesPrompts()
    {
        new ServiceState { AskMode = new AskModeState { Since = DateTimeOffset.UtcNow } }.Save();
        await using Engine engine = new();
        await AskModeStartedAsync(engine);
        _sandbox.Block("/usr/bin/curl", ServiceSandbox.Remote());
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 1);
        Assert.Single((await _sandbox.Call<PromptsResponse>(engine, "prompts", new PromptsRequest(-1))).Prompts);

        // After this dismissal, later curl blocks are still counted but no longer prompt.
        await _sandbox.Call<bool>(engine, "dismiss", new DismissRequest("/usr/bin/curl", true));
        _sandbox.Block("/usr/bin/curl", ServiceSandbox.Remote());
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 2);
        Assert.Empty((await _sandbox.Call<PromptsResponse>(engine, "prompts", new PromptsRequest(-1))).Prompts);

        // With lockdown on, even a program never dismissed produces no prompt.
        await _sandbox.Call<ServiceSettings>(engine, "settings", new SettingsRequest(Lockdown: true));
        _sandbox.Block("/usr/bin/wget", ServiceSandbox.Remote());
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 3);
        Assert.Empty((await _sandbox.Call<PromptsResponse>(engine, "prompts", new PromptsRequest(-1))).Prompts);
    }

    [Fact]
    public async Task NewProgramsAreNoticedOnceAndOnlyAfterSeeding()
    {
        await using Engine engine = new();
        await engine.StartAsync();
        // This block happens before seeding, so early must not later count as new.
        _sandbox.Block("/opt/early/early", ServiceSandbox.Remote());
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 1);

        // Seeding marks the listed paths as known and sets KnownSeeded.
        await _sandbox.Call<bool>(engine, "seedKnown", new SeedRequest(["/opt/seeded/seeded"]));
        Assert.True((await StatusAsync(engine)).Settings.KnownSeeded);
        _sandbox.Block("/opt/seeded/seeded", ServiceSandbox.Remote());
        _sandbox.Block("/opt/fresh/fresh", ServiceSandbox.Remote());
        _sandbox.Block("/opt/fresh/fresh", ServiceSandbox.Remote());
        _sandbox.Block("/opt/early/early", ServiceSandbox.Remote());
        await ServiceSandbox.Until(async () => await BlockedAsync(engine) == 5);

        // Of the paths blocked after seeding, only fresh is new, and its two blocks give a single
        // notice.
        NewProgram news = Assert.Single((await _sandbox.Call<PromptsResponse>(engine, "prompts", new PromptsRequest(0))).NewPrograms);
        Assert.Equal("/opt/fresh/fresh", news.Path);
    }

    [Fact]
    public async Task DomainsAreJournaledOnlyWhileStoreDomainsIsOnAndNameLaterBlocks()
    {
        using Journal journal = new();
        journal.Initialize();
        List<Observation> resolved = [];
        // The second callback collects every resolved observation, whether its domain is stored or
        // not.
        await using Capture capture = new(journal, _ => { }, observation => { lock (resolved) resolved.Add(observation); }) { StoreDomains = true };
        await capture.StartAsync(domains: true, _token);
        string address = ServiceSandbox.Remote();
        // A dns event resolving a name for this process; with StoreDomains on, it is written to
        // the journal.
        _sandbox.Event($"dns pid={Environment.ProcessId} name=stored.example addresses={address}");
        await ServiceSandbox.Until(() => capture.Status.Observed == 1);
        capture.StoreDomains = false;
        _sandbox.Event($"dns pid={Environment.ProcessId} name=unstored.example addresses={ServiceSandbox.Remote()}");
        await ServiceSandbox.Until(() => capture.Status.Observed == 2);

        // Only the name resolved while StoreDomains was on reaches the journal, though both reach
        // the callback.
        DomainActivity domain = Assert.Single(journal.History(DateTimeOffset.MinValue, 500).Domains);
        Assert.Equal((Self, "stored.example", 1L), (domain.Path, domain.Domain, domain.Count));
        Assert.Contains(resolved, observation => observation.Domain == "unstored.example" && observation.Identity.Path == Self);

        // A later block to the stored address is labelled with the domain that resolved to it.
        _sandbox.Block("/usr/bin/curl", address);
        await ServiceSandbox.Until(() => capture.Status.Blocked == 1);
        Assert.Equal("stored.example", Journal.DomainName(capture.Recent.Last().Domain));
    }

    [Fact]
    public async Task LiveTrafficIsCountedOnlyWhileLive()
    {
        using Journal journal = new();
        journal.Initialize();
        await using Capture capture = new(journal, _ => { }, _ => { });
        await capture.StartAsync(domains: false, _token);
        string traffic = $"traffic pid={Environment.ProcessId} direction=out bytes=1500 protocol=TCP local={ServiceSandbox.Remote()} lport=50000 remote={ServiceSandbox.Remote()} rport=443";
        // This first send comes before StartLive and must not be counted.
        _sandbox.Event(traffic);

        capture.StartLive();
        Assert.True(capture.Status.Live);
        _sandbox.Event(traffic);
        await ServiceSandbox.Until(() => capture.Status.Observed == 1);
        // Live traffic gives this process no blocks and one traffic count, and the journal records
        // its bytes sent.
        Assert.Equal(new ProgramTotal(Self, 0, 1), Assert.Single(capture.Totals));
        UsageRow usage = Assert.Single(journal.History(DateTimeOffset.MinValue, 500).Usage);
        Assert.Equal((Self, 1500L), (usage.Path, usage.BytesSent));

        capture.StopLive();
        Assert.False(capture.Status.Live);
        _sandbox.Event(traffic);
        // After StopLive no event should be counted; the fixed delay gives a stray one time to
        // show up before the check.
        await Task.Delay(300);
        Assert.Equal(1, capture.Status.Observed);
    }
}
