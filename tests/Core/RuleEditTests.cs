/*
 * Pins down how RuleEdit checks its fields and what its Canonical form treats as the same rule.
 * Validate throws an IOException whose message names the field at fault, so each refused case
 * changes exactly one field of a valid baseline through a with expression. Canonical is compared
 * between edits to show that list order, profile order and the case of program, package and
 * service do not matter, while name case and the other fields do. From turns a RuleData into an
 * edit, reading a package of "Any" and a service of "*" as empty.
 */
using System.Net;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Core.Properties;

namespace Qualarix.Tests.Core;

public sealed class RuleEditTests
{
    /// <summary>
    /// The last sub-authority is 4294967295, the largest unsigned 32-bit value, so appending one
    /// more digit in a refused case takes it out of range.
    /// </summary>
    private const string PackageSid = "S-1-15-2-1-2-3-4-5-6-4294967295";

    private static readonly RuleEdit Valid = new(
        "Browser", "/opt/browser/browser", "Outbound", "Allow", "Domain, Private", "TCP",
        ["Any"], ["443", "8000-8080", "0", "65535"], ["Any", "LocalSubnet"],
        [IPAddress.Loopback + "/8", IPAddress.IPv6Loopback + "/128", IPAddress.Loopback.ToString()], true,
        PackageSid, "Dns_Cache-1.0");

    [Fact]
    public void ValidEditsPass()
    {
        // Validate returns nothing, so each of these passes simply by not throwing.
        Valid.Validate();
        // "Any" and "System" stand for no program path; ICMP takes only "Any" ports.
        (Valid with { Program = "Any", Protocol = "ICMPv6", RemotePorts = ["Any"], Profile = "Any" }).Validate();
        (Valid with { Program = "System", Package = "", Service = "", Protocol = "Any", RemotePorts = ["Any"] }).Validate();
    }

    /// <summary>
    /// Each case breaks one rule. Names are refused when blank, when they hold a line break, or at
    /// 257 characters. Port lists are refused when empty or at 129 entries. Ranges are refused when
    /// open ("80-"), with three parts, reversed ("10-5"), above 65535, or negative. Ports with
    /// ICMPv4 are refused, as are prefixes past /32 or /128 and a second prefix.
    /// </summary>
    [Fact]
    public void EachRefusedFieldThrowsItsOwnMessage()
    {
        (RuleEdit Edit, string Message)[] cases =
        [
            (Valid with { Name = " " }, Strings.RuleNameInvalid),
            (Valid with { Name = "two\nlines" }, Strings.RuleNameInvalid),
            (Valid with { Name = new string('n', 257) }, Strings.RuleNameInvalid),
            (Valid with { Program = "bin/browser" }, Strings.ChooseProgramPathOrAny),
            (Valid with { Program = "/opt/*/browser" }, Strings.ChooseProgramPathOrAny),
            (Valid with { Package = "S-1-15-2-1-2-3-4-5-6" }, Strings.PackageSidInvalid),
            (Valid with { Package = PackageSid + "1" }, Strings.PackageSidInvalid),
            (Valid with { Service = "Dns Cache" }, Strings.ServiceNameInvalid),
            (Valid with { Direction = "Both" }, Strings.RuleDirectionActionProtocolInvalid),
            (Valid with { Action = "allow" }, Strings.RuleDirectionActionProtocolInvalid),
            (Valid with { Protocol = "47" }, Strings.RuleDirectionActionProtocolInvalid),
            (Valid with { Profile = "Domain, Work" }, Strings.ProfileInvalid),
            (Valid with { LocalPorts = [] }, Strings.PortListInvalid),
            (Valid with { RemotePorts = [.. Enumerable.Repeat("80", 129)] }, Strings.PortListInvalid),
            (Valid with { RemotePorts = ["80-"] }, Strings.PortRangeInvalid),
            (Valid with { RemotePorts = ["1-2-3"] }, Strings.PortRangeInvalid),
            (Valid with { RemotePorts = ["10-5"] }, Strings.PortRangeInvalid),
            (Valid with { RemotePorts = ["65536"] }, Strings.PortRangeInvalid),
            (Valid with { Protocol = "UDP", LocalPorts = ["-1"] }, Strings.PortRangeInvalid),
            (Valid with { Protocol = "ICMPv4" }, Strings.PortsOnlyTcpUdp),
            (Valid with { RemoteAddresses = [] }, Strings.AddressListInvalid),
            (Valid with { LocalAddresses = ["Intranet"] }, Strings.AddressFormatInvalid),
            (Valid with { RemoteAddresses = [IPAddress.Loopback + "/33"] }, Strings.AddressFormatInvalid),
            (Valid with { RemoteAddresses = [IPAddress.IPv6Loopback + "/129"] }, Strings.AddressFormatInvalid),
            (Valid with { RemoteAddresses = [IPAddress.Loopback + "/8/8"] }, Strings.AddressFormatInvalid),
        ];

        // Checking each case alone ties every message to the single field that was changed.
        foreach (var (edit, message) in cases)
        {
            var error = Assert.Throws<IOException>(edit.Validate);
            Assert.Equal(message, error.Message);
        }
    }

    [Fact]
    public void CanonicalIgnoresOrderAndCaseOnlyWhereMeant()
    {
        // Differs from the baseline only in case, in the order within lists and profiles, and in
        // the profile separator spacing.
        var reordered = Valid with
        {
            Program = Valid.Program.ToUpperInvariant(),
            Profile = "Private,Domain",
            RemotePorts = [.. Valid.RemotePorts.Reverse()],
            LocalAddresses = ["LocalSubnet", "Any"],
            RemoteAddresses = [.. Valid.RemoteAddresses.Reverse()],
            Package = PackageSid.ToLowerInvariant(),
            Service = Valid.Service.ToUpperInvariant(),
        };
        Assert.Equal(Valid.Canonical(), reordered.Canonical());

        // Each of these changes one thing that must change the canonical form, including a
        // case-only change of Name and dropping the service.
        foreach (var changed in new[]
        {
            Valid with { Name = "browser" },
            Valid with { Direction = "Inbound" },
            Valid with { Protocol = "UDP" },
            Valid with { Enabled = false },
            Valid with { RemotePorts = ["443"] },
            Valid with { Service = "" },
        })
        {
            Assert.NotEqual(Valid.Canonical(), changed.Canonical());
        }
    }

    [Fact]
    public void FromReadsAnyPackageAndServiceAsEmpty()
    {
        // The RuleData spells its package "Any" and its service "*", and lists its profiles in the
        // other order. The edit has neither package nor service.
        var rule = new RuleData("id", "Browser", "/opt/browser/browser", "Any", "*", "Outbound", "Allow", "Public, Domain",
            "TCP", ["Any"], ["443"], ["Any"], ["Any"], true, "Local", "PersistentStore", "{}", true);
        var edit = new RuleEdit("Browser", "/opt/browser/browser", "Outbound", "Allow", "Domain,Public", "TCP",
            ["Any"], ["443"], ["Any"], ["Any"], true);

        Assert.Equal(edit.Canonical(), RuleEdit.From(rule).Canonical());
        // The swapped spellings, service "*" and an empty package, also read as no service and no
        // package.
        Assert.Equal(edit.Canonical(), RuleEdit.From(rule with { Service = "*", Package = "" }).Canonical());
    }
}
