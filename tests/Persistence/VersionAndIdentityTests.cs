/*
 * Checks version and identity helpers. A gate compares a peer's version text with a required
 * minimum by SemVer rules and refuses anything it cannot parse. Product version text is parsed
 * into version, release channel and build identity. A registry holds declared identity values, and
 * a PascalCase check validates identity tokens. A refusal for a too-old peer names the peer and
 * carries the download address.
 */
using Qualarix.Core.Identity;
using Qualarix.Persistence;

namespace Qualarix.Tests.Persistence;

public sealed class VersionAndIdentityTests
{
    private static readonly PeerVersionRequirement Requirement = new("Qualarix App Firewall service", "1.0.3", "https://example.invalid/download");

    /// <summary>
    /// 1.0.10 beats 1.0.3 numerically, not as text, and 2 passes with its minor and patch parts
    /// left out. Build metadata after + is ignored. A prerelease of 1.0.3 ranks below 1.0.3, while
    /// 1.0.4-Dev.1 ranks above it.
    /// </summary>
    [Theory]
    [InlineData("1.0.3", true)]
    [InlineData("1.0.10", true)]
    [InlineData("2", true)]
    [InlineData("1.0.4-Dev.1", true)]
    [InlineData("1.0.3+abc", true)]
    [InlineData("1.0.3-Dev.2", false)]
    [InlineData("1.0.2", false)]
    [InlineData("0.9", false)]
    public void PeerVersionGate_AllowsOnlyPeersAtOrAboveTheMinimum(string actual, bool allowed)
    {
        var decision = PeerVersionGate.Evaluate(actual, Requirement);

        Assert.Equal(allowed, decision.Allowed);
        if (allowed)
        {
            Assert.Equal((null, null), (decision.Message, decision.DownloadUrl));
        }
        else
        {
            Assert.Contains(Requirement.PeerDisplayName, decision.Message);
            Assert.Equal(Requirement.DownloadUrl, decision.DownloadUrl);
        }
    }

    /// <summary>
    /// Numeric identifiers compare as numbers (10 over 2). A numeric identifier ranks below an
    /// alphanumeric one. A longer list wins when the shared part is equal. Text compares ordinally,
    /// so Dev ranks below dev.
    /// </summary>
    [Theory]
    [InlineData("1.0.3-Dev.10", "1.0.3-Dev.2", true)]
    [InlineData("1.0.3-alpha", "1.0.3-1", true)]
    [InlineData("1.0.3-pre-release.1", "1.0.3-pre-release", true)]
    [InlineData("1.0.3-Dev", "1.0.3-dev", false)]
    public void PeerVersionGate_OrdersPrereleasesBySemVer(string actual, string minimum, bool allowed)
    {
        Assert.Equal(allowed, PeerVersionGate.Evaluate(actual, new PeerVersionRequirement("Peer", minimum)).Allowed);
    }

    /// <summary>
    /// Null, empty, four-part, v-prefixed and empty-part versions, and a minimum that is not a
    /// version at all, are all refused.
    /// </summary>
    [Theory]
    [InlineData(null, "1.0.3")]
    [InlineData("", "1.0.3")]
    [InlineData("1.0.3.4", "1.0.3")]
    [InlineData("v1.0.3", "1.0.3")]
    [InlineData("1..3", "1.0.3")]
    [InlineData("9.9.9", "latest")]
    public void PeerVersionGate_FailsClosedOnUnknownVersions(string? actual, string minimum)
    {
        var decision = PeerVersionGate.Evaluate(actual, new PeerVersionRequirement("Peer", minimum));

        Assert.False(decision.Allowed);
        // An unparseable version gets a different message from an ordinary too-old refusal, and no
        // download address.
        Assert.NotEqual(PeerVersionGate.Evaluate("0.1", new PeerVersionRequirement("Peer", "1.0")).Message, decision.Message);
        Assert.Null(decision.DownloadUrl);
    }

    [Fact]
    public void ProductVersionInfo_DerivesChannelAndBuildIdentity()
    {
        // Surrounding spaces are trimmed, the preview prerelease selects the Preview channel, and
        // the text after + becomes the build identity.
        Assert.Equal(new ProductVersionInfo("1.0.0-preview.1", ReleaseChannel.Preview, "36980f16"),
            ProductVersionInfo.Parse(" 1.0.0-preview.1+36980f16 "));
        Assert.Equal(new ProductVersionInfo("1.2.0", ReleaseChannel.Stable, "build-7"), ProductVersionInfo.Parse("1.2.0+build-7"));
        // Without build metadata, the version itself serves as the build identity.
        Assert.Equal(new ProductVersionInfo("1.2.0", ReleaseChannel.Stable, "1.2.0"), ProductVersionInfo.Parse("1.2.0"));
        // An empty version before + is a format error.
        Assert.Throws<FormatException>(() => ProductVersionInfo.Parse("+abc"));

        // The persistence assembly itself must carry version 1.0.0 on the stable channel.
        var own = ProductVersionInfo.FromAssembly(typeof(ProductDataLayout).Assembly);
        Assert.Equal(("1.0.0", ReleaseChannel.Stable), (own.Version, own.Channel));
    }

    [Fact]
    public void IdentityRegistry_RequiresDeclaredValuesMatchingTheCode()
    {
        var registry = new IdentityRegistry("Qualarix.AppFirewall", new Dictionary<string, string>
        {
            ["PipeName"] = "Qualarix.AppFirewall.Service.v1",
            ["pipeName"] = "other",
        });

        // Keys differing only in case are separate entries, and an expected value passed to
        // Require must match the declared one.
        Assert.Equal("Qualarix.AppFirewall.Service.v1", registry.Require("PipeName", "Qualarix.AppFirewall.Service.v1"));
        Assert.Equal("other", registry.Require("pipeName"));
        // A value that differs only in case is a mismatch and throws.
        Assert.Throws<InvalidOperationException>(() => registry.Require("PipeName", "qualarix.appfirewall.service.v1"));
        Assert.Throws<InvalidOperationException>(() => registry.Require("MutexName"));
        // The registry also checks its own product identity and refuses blank values.
        Assert.Throws<ArgumentException>(() => new IdentityRegistry("Qualarix.App.Firewall", new Dictionary<string, string>()));
        Assert.Throws<ArgumentException>(() => new IdentityRegistry("Qualarix.AppFirewall", new Dictionary<string, string> { ["Key"] = " " }));
    }

    /// <summary>
    /// Only ASCII letters and digits that start with an upper-case letter pass; lower-case starts,
    /// underscores, accented letters and empty text fail.
    /// </summary>
    [Theory]
    [InlineData("AppFirewall", true)]
    [InlineData("V2", true)]
    [InlineData("appFirewall", false)]
    [InlineData("App_Firewall", false)]
    [InlineData("\u00C4rger", false)]
    [InlineData("App\u00E9", false)]
    [InlineData("", false)]
    public void IdentityToken_AcceptsOnlyAsciiPascalCase(string value, bool valid)
    {
        Assert.Equal(valid, IdentityToken.IsPascalCaseIdentifier(value));
    }
}
