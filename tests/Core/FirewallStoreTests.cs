/*
 * Runs FirewallStore end to end against a JSON firewall file in a fresh temporary folder. The
 * constructor points NetSecurityStandIn at that file and Dispose deletes the folder. Each test
 * writes rules or profiles and then reads the snapshot back, comparing rules in canonical edit
 * form and the store by Fingerprint. Sharing the NetSecurityStandIn collection keeps these tests
 * from running in parallel with the others in that collection.
 */
using Qualarix.AppFirewall.Core;

namespace Qualarix.Tests.Core;

/// <summary>
/// FirewallStore through its script on pwsh with the stubs/NetSecurity stand-in, each test with
/// its own firewall file. Every store call is one PowerShell run, so each test does several.
/// </summary>
[Collection(NetSecurityStandIn.Name)]
public sealed class FirewallStoreTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("qualarix-firewall-");
    private readonly FirewallStore _store = new();
    private readonly CancellationToken _token = CancellationToken.None;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own firewall file.
    /// </summary>
    public FirewallStoreTests() => NetSecurityStandIn.Use(Path.Combine(_folder.FullName, "firewall.json"));

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>
    /// The remote ports include a range, so the round trip covers ports that are not single values.
    /// </summary>
    private static RuleEdit Edit(string name, string program = "/usr/bin/curl") => new(
        name, program, "Outbound", "Allow", "Public, Domain", "TCP",
        ["Any"], ["443", "8000-8080"], ["Any"], ["LocalSubnet"], true);

    private void Seed(string json) => File.WriteAllText(Path.Combine(_folder.FullName, "firewall.json"), json);

    /// <summary>
    /// Two editable rules, keep and drop, plus gpo, which carries a group-policy source. Only the
    /// Domain and Public profiles exist, and only Public carries a policy outbound action.
    /// </summary>
    private const string Seeded = """
        {"rules":[
          {"name":"keep","displayName":"Keep","enabled":"True","direction":"Outbound","action":"Allow","profile":"Any",
           "program":"/usr/bin/wget","package":"","service":"Any","protocol":"Any","localPort":["Any"],"remotePort":["Any"],
           "localAddress":["Any"],"remoteAddress":["Any"]},
          {"name":"drop","displayName":"Drop","enabled":"True","direction":"Inbound","action":"Block","profile":"Any",
           "program":"Any","package":"","service":"Any","protocol":"Any","localPort":["Any"],"remotePort":["Any"],
           "localAddress":["Any"],"remoteAddress":["Any"]},
          {"name":"gpo","displayName":"Managed","enabled":"True","direction":"Outbound","action":"Block","profile":"Any",
           "program":"Any","package":"","service":"Any","protocol":"Any","localPort":["Any"],"remotePort":["Any"],
           "localAddress":["Any"],"remoteAddress":["Any"],"policyStoreSource":"example.test\\Firewall","policyStoreSourceType":"GroupPolicy"}],
         "profiles":[{"name":"Domain","enabled":"True","defaultInboundAction":"Block","defaultOutboundAction":"Block","allowLocalFirewallRules":"True"},
          {"name":"Public","enabled":"True","defaultInboundAction":"Block","defaultOutboundAction":"NotConfigured","allowLocalFirewallRules":"True","policyOutboundAction":"Allow"}]}
        """;

    [Fact]
    public async Task CreateEnableReplaceDeleteReadBackAndMoveTheFingerprint()
    {
        // With no file written, two reads give no rules and the same fingerprint.
        var first = await _store.ReadAsync(_token);
        var again = await _store.ReadAsync(_token);
        Assert.Equal(first.Fingerprint, again.Fingerprint);
        Assert.Empty(first.Rules);

        var edit = Edit("Curl");
        var created = await _store.ApplyAsync("qualarix-test", null, edit, _token);
        var rule = Assert.Single(created.Rules);
        // The id passed to ApplyAsync becomes the rule's id, and a created rule is local,
        // persistent and editable.
        Assert.Equal(("qualarix-test", "Curl", "Local", "PersistentStore", true), (rule.Id, rule.Name, rule.Source, rule.Store, rule.Editable));
        Assert.Equal(edit.Canonical(), RuleEdit.From(rule).Canonical());
        Assert.Contains("\"displayName\":\"Curl\"", rule.Raw);
        Assert.NotEqual(first.Fingerprint, created.Fingerprint);

        // Enabled-only writes nothing else, even when the edit differs in other fields.
        var disabled = await _store.ApplyAsync(rule.Id, rule, edit with { Enabled = false, Action = "Block" }, _token, enabledOnly: true);
        rule = Assert.Single(disabled.Rules);
        // Allow is still the action, showing that Action = "Block" in the edit was ignored.
        Assert.Equal((false, "Allow"), (rule.Enabled, rule.Action));
        Assert.NotEqual(created.Fingerprint, disabled.Fingerprint);

        // Every field changes here, service included, so the replace path must carry them all.
        var replacement = new RuleEdit("Curl UDP", "/usr/local/bin/curl", "Inbound", "Block", "Private", "UDP",
            ["53"], ["Any"], ["Any"], ["Any"], true, "", "Dnscache");
        var replaced = await _store.ApplyAsync(rule.Id, rule, replacement, _token);
        rule = Assert.Single(replaced.Rules);
        Assert.Equal(replacement.Canonical(), RuleEdit.From(rule).Canonical());

        var deleted = await _store.ApplyAsync(rule.Id, rule, null, _token);
        Assert.Empty(deleted.Rules);
        // Deleting the only rule brings back the empty store's fingerprint, so the fingerprint
        // follows content, not history.
        Assert.Equal(first.Fingerprint, deleted.Fingerprint);
    }

    [Fact]
    public async Task BatchWritesEachChangeAndPolicyRulesStayReadOnly()
    {
        Seed(Seeded);
        var before = await _store.ReadAsync(_token);
        var keep = before.Rules.Single(rule => rule.Id == "keep");
        var gpo = before.Rules.Single(rule => rule.Id == "gpo");
        // For a policy rule, Store holds the policy source and Editable is false.
        Assert.Equal(("GroupPolicy", @"example.test\Firewall", false), (gpo.Source, gpo.Store, gpo.Editable));

        var toggle = RuleEdit.From(keep) with { Enabled = false };
        // One call creates, toggles and deletes.
        var after = await _store.ApplyManyAsync([
            new FirewallChange("new", null, Edit("New")),
            new FirewallChange("keep", keep, toggle, EnabledOnly: true),
            new FirewallChange("drop", before.Rules.Single(rule => rule.Id == "drop"), null)], _token);
        // drop is gone, new exists and gpo is untouched; the ids come back in sorted order.
        Assert.Equal(new[] { "gpo", "keep", "new" }, after.Rules.Select(rule => rule.Id));
        Assert.Equal(Edit("New").Canonical(), RuleEdit.From(after.Rules.Single(rule => rule.Id == "new")).Canonical());
        Assert.Equal(toggle.Canonical(), RuleEdit.From(after.Rules.Single(rule => rule.Id == "keep")).Canonical());

        // A policy rule is not in the local store, so writing it is refused like a missing rule;
        // so is creating an id that exists. The firewall stays as it was.
        var policyEdit = await Assert.ThrowsAsync<IOException>(() => _store.ApplyAsync("gpo", gpo, Edit("Mine"), _token));
        Assert.Contains("gpo", policyEdit.Message);
        var duplicate = await Assert.ThrowsAsync<IOException>(() => _store.ApplyAsync("new", null, Edit("Twice"), _token));
        Assert.Contains("new", duplicate.Message);
        // The fingerprint did not move, so neither refused write left anything behind.
        Assert.Equal(after.Fingerprint, (await _store.ReadAsync(_token)).Fingerprint);
    }

    [Fact]
    public async Task SetOutboundWritesLocalValuesWhilePolicyDecidesTheEffectiveOne()
    {
        Seed(Seeded);
        // Private is absent from the seeded file, so setting it covers a profile that was not
        // listed before.
        var snapshot = await _store.SetOutboundAsync(
            [new ProfileOutbound("Domain", "NotConfigured"), new ProfileOutbound("Private", "Block"), new ProfileOutbound("Public", "Block")],
            _token);

        // Domain has no policy value, and its NotConfigured local setting comes out as Allow.
        // Private takes its local Block. Public's local Block is overridden by the policy's Allow.
        Assert.Equal(
            new[] { ("Domain", "NotConfigured", "Allow"), ("Private", "Block", "Block"), ("Public", "Block", "Allow") },
            snapshot.Profiles.Select(profile => (profile.Name, profile.LocalOutbound, profile.Outbound)));
        // Profiles[2] is Public; its raw JSON records the local value that was written, not the
        // effective one.
        Assert.Contains("\"localOutboundAction\":\"Block\"", snapshot.Profiles[2].Raw);
    }
}
