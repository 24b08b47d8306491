/*
 * Drives the engine's request handling end to end and checks what lands in the sandbox firewall,
 * the journal history and the state file. One test talks to the engine over its named pipe as an
 * unprivileged client. The rest go through the sandbox's Call helper, which is accepted as an
 * authorized caller. Changes follow a fixed order: a "plan" request returns a plan id, "apply"
 * consumes that id, and "history" counts the records left behind. Each test gets a fresh sandbox,
 * disposed afterwards.
 */
using System.IO.Pipes;
using System.Text.Json;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service;
using Qualarix.Tests.Core;

namespace Qualarix.Tests.Service;

/// <summary>
/// The service's requests through Engine's handler on the NetSecurity stand-in, and what the
/// service keeps on disk.
/// </summary>
[Collection(NetSecurityStandIn.Name)]
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test starts with its own sandbox, which
    /// Dispose tears down.
    /// </summary>
    private readonly ServiceSandbox _sandbox = new();
    /// <summary>
    /// None means no request in these tests can be cancelled partway.
    /// </summary>
    private readonly CancellationToken _token = CancellationToken.None;

    public void Dispose() => _sandbox.Dispose();

    /// <summary>
    /// Loads the engine before returning, so journal recovery and saved state are in place before
    /// the first request; the crash-recovery test depends on this.
    /// </summary>
    private async Task<Engine> LoadedAsync()
    {
        Engine engine = new();
        await engine.LoadAsync(_token);
        return engine;
    }

    /// <summary>
    /// Reads the whole snapshot each time and returns null when no rule has the id, which is how
    /// tests assert that a rule was removed or never created.
    /// </summary>
    private async Task<RuleData?> RuleAsync(string id) =>
        (await _sandbox.Firewall.ReadAsync(_token)).Rules.SingleOrDefault(rule => rule.Id == id);

    [Fact]
    public async Task PipeClientsGetHelloAndStatusButNoChangesWithoutAWindowsIdentity()
    {
        // Started rather than just loaded, so the engine is listening on the pipe the client
        // connects to.
        await using Engine engine = new();
        await engine.StartAsync();
        await using NamedPipeClientStream pipe = new(".", "Qualarix.AppFirewall.Service.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        // The timeout is in milliseconds, so a server that never listens fails the test after five
        // seconds instead of hanging.
        await pipe.ConnectAsync(5000);

        // Writes one request and reads the next response on the same pipe, so requests go strictly
        // one at a time and each reply pairs with its request by order.
        async Task<RpcResponse> Send(string id, string method, object? data)
        {
            await PipeWire.WriteAsync(pipe, new RpcRequest(id, method, DataJson.Element(data)), _token);
            return await PipeWire.ReadAsync<RpcResponse>(pipe, _token);
        }

        RpcResponse hello = await Send("hello", "hello", new HelloRequest("x", "en-US"));
        Assert.Equal(ServiceIdentity.Build, hello.Data.Deserialize<HelloResponse>(DataJson.Options)!.Build);
        string id = Guid.NewGuid().ToString("N");
        // A fresh id per request shows that the response echoes the caller's id rather than a
        // fixed one.
        RpcResponse status = await Send(id, "status", new StatusRequest(true));
        Assert.Equal(id, status.Id);
        StatusResponse reply = status.Data.Deserialize<StatusResponse>(DataJson.Options)!;
        // The pipe client has no administrator identity, so CanChange is false; Recent is empty
        // because nothing has been applied yet.
        Assert.False(reply.CanChange);
        Assert.Empty(reply.Recent);
        // A change request from this client is refused with an error, and the next line confirms
        // that no lockdown rule was written anyway.
        RpcResponse refused = await Send(Guid.NewGuid().ToString("N"), "settings", new SettingsRequest(Lockdown: true));
        Assert.False(refused.Success);
        Assert.StartsWith("Only administrators", refused.Error);
        Assert.Null(await RuleAsync(Lockdown.RulePrefix + "out"));
        // A status request with null data fails instead of falling back to defaults.
        Assert.False((await Send("1", "status", null)).Success);
        // An authorized caller (Windows, the product's app run by an administrator) may change.
        Assert.True((await _sandbox.Call<StatusResponse>(engine, "status", new StatusRequest(false))).CanChange);
    }

    [Fact]
    public async Task SettingsSaveRecordDomainsAndTurnLockdownOnAndOff()
    {
        await using Engine engine = await LoadedAsync();
        // ServiceState.Load on the next line reads the file, so the settings change has already
        // been saved to disk when the call returns.
        ServiceSettings settings = await _sandbox.Call<ServiceSettings>(engine, "settings", new SettingsRequest(RecordDomains: false));
        Assert.False(settings.RecordDomains);
        Assert.False(ServiceState.Load().RecordDomains);

        // Turning lockdown on adds an "out" rule with the Block action and an "in" rule, both
        // named with Lockdown.RulePrefix.
        settings = await _sandbox.Call<ServiceSettings>(engine, "settings", new SettingsRequest(Lockdown: true));
        Assert.True(settings.Lockdown);
        Assert.Equal("Block", (await RuleAsync(Lockdown.RulePrefix + "out"))?.Action);
        Assert.NotNull(await RuleAsync(Lockdown.RulePrefix + "in"));

        // Turning it off removes the rules again.
        settings = await _sandbox.Call<ServiceSettings>(engine, "settings", new SettingsRequest(Lockdown: false));
        Assert.False(settings.Lockdown);
        Assert.Null(await RuleAsync(Lockdown.RulePrefix + "out"));
    }

    [Fact]
    public async Task PlansApplyNewRulesEditsEnableOnlyChangesAndRestores()
    {
        await using Engine engine = await LoadedAsync();
        // An empty rule id with an edit plans a new rule, so the plan has no Before state.
        ChangePlan plan = await _sandbox.Call<ChangePlan>(engine, "plan", new PlanRequest("", ServiceSandbox.Edit("Curl"), null));
        Assert.Null(plan.Before);
        // Apply consumes the plan id, so applying the same id a second time throws.
        ChangeRecord created = await _sandbox.Call<ChangeRecord>(engine, "apply", plan.Id);
        Assert.Equal("applied", created.State);
        await Assert.ThrowsAsync<IOException>(() => _sandbox.Call<ChangeRecord>(engine, "apply", plan.Id));

        // `with` copies the edit and changes only RemotePorts.
        RuleEdit edit = ServiceSandbox.Edit("Curl") with { RemotePorts = ["8443"] };
        plan = await _sandbox.Call<ChangePlan>(engine, "plan", new PlanRequest(created.RuleId, edit, null));
        ChangeRecord edited = await _sandbox.Call<ChangeRecord>(engine, "apply", plan.Id);
        Assert.Equal(["8443"], (await RuleAsync(created.RuleId))!.RemotePorts);

        // Enable-only changes may not carry other fields.
        await Assert.ThrowsAsync<IOException>(() => _sandbox.Call<ChangePlan>(engine, "plan",
            new PlanRequest(created.RuleId, ServiceSandbox.Edit("Curl", enabled: false), null, EnabledOnly: true)));
        // The rejected attempt above used a fresh edit without the 8443 port, so it changed more
        // than Enabled; this one differs from the current rule only in Enabled and is accepted.
        plan = await _sandbox.Call<ChangePlan>(engine, "plan",
            new PlanRequest(created.RuleId, edit with { Enabled = false }, null, EnabledOnly: true));
        ChangeRecord disabled = await _sandbox.Call<ChangeRecord>(engine, "apply", plan.Id);
        Assert.True(disabled.EnabledOnly);
        Assert.False((await RuleAsync(created.RuleId))!.Enabled);

        // The edit's record is outdated now; the enable-only one restores.
        await Assert.ThrowsAsync<IOException>(() => _sandbox.Call<ChangePlan>(engine, "plan", new PlanRequest("", null, edited.Id)));
        // A restore plan has an empty rule id, no edit and only a record id; the edit's record is
        // refused because the rule has changed since it, while the latest record can still be
        // undone.
        plan = await _sandbox.Call<ChangePlan>(engine, "plan", new PlanRequest("", null, disabled.Id));
        ChangeRecord restored = await _sandbox.Call<ChangeRecord>(engine, "apply", plan.Id);
        Assert.Equal(disabled.Id, restored.Restores);
        Assert.True((await RuleAsync(created.RuleId))!.Enabled);
        // Four records: create, edit, disable and restore, all within the last hour.
        Assert.Equal(4, (await _sandbox.Call<HistoryResponse>(engine, "history", new HistoryRequest(DateTimeOffset.UtcNow.AddHours(-1)))).Changes.Length);
    }

    [Fact]
    public async Task ApplyIsRefusedWhenTheFirewallChangedAfterThePreview()
    {
        await using Engine engine = await LoadedAsync();
        ChangePlan plan = await _sandbox.Call<ChangePlan>(engine, "plan", new PlanRequest("", ServiceSandbox.Edit("Curl"), null));
        // The firewall is changed directly between plan and apply, so its state no longer matches
        // the preview.
        await _sandbox.Firewall.ApplyAsync("other", null, ServiceSandbox.Edit("Other", "/usr/bin/wget"), _token);
        // The refused apply creates neither the rule nor a history record.
        IOException refused = await Assert.ThrowsAsync<IOException>(() => _sandbox.Call<ChangeRecord>(engine, "apply", plan.Id));
        Assert.Contains("changed after the preview", refused.Message);
        Assert.Null(await RuleAsync(plan.RuleId));
        Assert.Empty((await _sandbox.Call<HistoryResponse>(engine, "history", new HistoryRequest(DateTimeOffset.MinValue))).Changes);
    }

    [Fact]
    public async Task BatchesTakeOneToEightyChanges()
    {
        await using Engine engine = await LoadedAsync();
        // Both changes are applied in one batch, and every record ends up "applied".
        BatchResult result = await _sandbox.Call<BatchResult>(engine, "batch", new BatchRequest([
            new FirewallChange("a", null, ServiceSandbox.Edit("A")),
            new FirewallChange("b", null, ServiceSandbox.Edit("B", "/usr/bin/wget"))]));
        Assert.All(result.Records, record => Assert.Equal("applied", record.State));
        Assert.NotNull(await RuleAsync("b"));
        // 0 and 81 sit just outside the accepted range of 1 to 80.
        foreach (int count in new[] { 0, 81 })
        {
            FirewallChange[] changes = [.. Enumerable.Range(0, count).Select(i => new FirewallChange("n" + i, null, ServiceSandbox.Edit("N")))];
            IOException refused = await Assert.ThrowsAsync<IOException>(() =>
                _sandbox.Call<BatchResult>(engine, "batch", new BatchRequest(changes)));
            Assert.Contains("between 1 and 80", refused.Message);
        }
        // Only the first batch's two records exist, so rejected batches write nothing to the
        // journal.
        Assert.Equal(2, (await _sandbox.Call<HistoryResponse>(engine, "history", new HistoryRequest(DateTimeOffset.MinValue))).Changes.Length);
    }

    [Fact]
    public async Task LoadSettlesChangesACrashLeftPrepared()
    {
        // Seeds the firewall before any engine exists and keeps the "kept" rule's current data to
        // use as the Before state.
        RuleData kept = (await _sandbox.Firewall.ApplyManyAsync([
            new FirewallChange("landed", null, ServiceSandbox.Edit("Landed")),
            new FirewallChange("kept", null, ServiceSandbox.Edit("Kept", "/usr/bin/wget"))], _token)).Rules.Single(rule => rule.Id == "kept");
        // The journal is disposed before the engine is created, so the engine loads records that
        // are already fully written.
        using (Journal journal = new())
        {
            journal.Initialize();
            // "prepared" records reproduce a crash between preparing a change and applying it.
            ChangeRecord Prepared(string id, string rule, RuleData? before, RuleEdit? requested) =>
                new(id, DateTimeOffset.UtcNow, "prepared", rule, before, requested, null, "", null);
            await journal.SaveChangeAsync(Prepared("1", "landed", null, ServiceSandbox.Edit("Landed")), _token);
            await journal.SaveChangeAsync(Prepared("2", "missing", null, ServiceSandbox.Edit("Missing")), _token);
            await journal.SaveChangeAsync(Prepared("3", "kept", kept, null), _token);
            await journal.SaveChangeAsync(Prepared("4", "kept", kept with { Enabled = false }, ServiceSandbox.Edit("Other")), _token);
        }
        await using Engine engine = await LoadedAsync();
        ChangeRecord[] changes = (await _sandbox.Call<HistoryResponse>(engine, "history", new HistoryRequest(DateTimeOffset.MinValue))).Changes;
        // Expected outcomes: 1's rule exists as requested, so it is recovered; 2's rule never
        // appeared and 3's rule still matches its Before state, so both are unchanged; 4's Before
        // state (disabled) matches neither the live rule nor its requested edit, so it is
        // uncertain.
        Assert.Equal(["recovered", "unchanged", "unchanged", "uncertain"], changes.OrderBy(change => change.Id).Select(change => change.State));
        Assert.Equal("Landed", changes.Single(change => change.Id == "1").After?.Name);
    }

    [Fact]
    public async Task StateRoundTripsRefusesNewerFormatsAndMovesDamagedFilesAside()
    {
        // Save stamps the file with AppVersion.Current as WriterVersion.
        new ServiceState { KnownSeeded = true, RecordDomains = false }.Save();
        ServiceState loaded = ServiceState.Load();
        Assert.True(loaded.KnownSeeded);
        Assert.False(loaded.RecordDomains);
        Assert.Equal(AppVersion.Current, loaded.WriterVersion);

        // A newer formatVersion makes Load throw with the writer's version in the message and
        // leave the file untouched.
        File.WriteAllText(ServiceState.FilePath, """{"formatVersion":2,"writerVersion":"9.0.0","future":1}""");
        IOException newer = Assert.Throws<IOException>(ServiceState.Load);
        Assert.Contains("9.0.0", newer.Message);
        Assert.True(File.Exists(ServiceState.FilePath));

        // Unparsable JSON is moved aside as a "state.json.corrupt-*" file, so the next Load starts
        // from defaults where RecordDomains is true.
        File.WriteAllText(ServiceState.FilePath, "{not json");
        Assert.Throws<IOException>(ServiceState.Load);
        Assert.False(File.Exists(ServiceState.FilePath));
        Assert.Single(Directory.GetFiles(Journal.DirectoryPath, "state.json.corrupt-*"));
        Assert.True(ServiceState.Load().RecordDomains);
        // Keeps the method async to match the other tests; nothing here awaits.
        await Task.CompletedTask;
    }

    [Fact]
    public async Task RestoreDefaultsRemovesLockdownTemporaryRulesAndAskMode()
    {
        // Sets up every kind of leftover: lockdown rules, a temporary allow for a prompt, ask mode
        // saved with the original profile settings, and outbound traffic blocked.
        RuleSnapshot snapshot = await _sandbox.Firewall.ReadAsync(_token);
        Prompt prompt = new("/usr/bin/curl", "", ServiceSandbox.Remote(), 443, "TCP", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1);
        await _sandbox.Firewall.ApplyManyAsync([.. Lockdown.Enable(snapshot), new TemporaryAllows().Allow(prompt, snapshot)], _token);
        new ServiceState { AskMode = new AskModeState { Since = DateTimeOffset.UtcNow, Original = AskMode.Originals(snapshot) } }.Save();
        await _sandbox.Firewall.SetOutboundAsync(AskMode.BlockAll(snapshot), _token);

        // Runs the program's entry point synchronously with the restore flag and reads its return
        // value as the exit code.
        int exit = (int)typeof(Engine).Assembly.EntryPoint!.Invoke(null, [new[] { "--restore-defaults" }])!;

        Assert.Equal(0, exit);
        RuleSnapshot after = await _sandbox.Firewall.ReadAsync(_token);
        // Restoring removes every rule, sets each profile's LocalOutbound back to "NotConfigured"
        // and clears AskMode from the saved state.
        Assert.Empty(after.Rules);
        Assert.All(after.Profiles, profile => Assert.Equal("NotConfigured", profile.LocalOutbound));
        Assert.Null(ServiceState.Load().AskMode);
    }
}
