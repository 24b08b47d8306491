/*
 * Records here carry firewall profile and rule data as strings. RuleEdit is built from a RuleData
 * by From, hashed from a normalized copy by Canonical, and checked by Validate. Validate throws an
 * IOException with a localized message at the first bad field.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Qualarix.AppFirewall.Core.Properties;

namespace Qualarix.AppFirewall.Core;

public sealed record ProfileData(
    string Name,
    string Enabled,
    string Inbound,
    string Outbound,
    string LocalRules,
    string Raw,
    string LocalOutbound = "");

public sealed record ProfileOutbound(string Name, string Outbound);

public sealed record RuleEdit(
    string Name,
    string Program,
    string Direction,
    string Action,
    string Profile,
    string Protocol,
    string[] LocalPorts,
    string[] RemotePorts,
    string[] LocalAddresses,
    string[] RemoteAddresses,
    bool Enabled,
    string Package = "",
    string Service = "")
{
    /// <summary>
    /// The wildcard package "*" and the service values "Any" or "*" become empty. Validate then
    /// skips their format checks, and Canonical treats them the same as unset.
    /// </summary>
    public static RuleEdit From(RuleData rule) => new(
        rule.Name,
        rule.Program,
        rule.Direction,
        rule.Action,
        rule.Profile,
        rule.Protocol,
        rule.LocalPorts,
        rule.RemotePorts,
        rule.LocalAddresses,
        rule.RemoteAddresses,
        rule.Enabled,
        rule.Package == "*" ? "" : rule.Package,
        rule.Service is "Any" or "*" ? "" : rule.Service);

    /// <summary>
    /// Program, package and service are upper-cased, and profile entries are trimmed and sorted.
    /// Port and address lists are sorted case-insensitively. So "Public, Domain" and
    /// "Domain,Public" give the same hash, while the name, direction, action and protocol must
    /// match exactly.
    /// </summary>
    public string Canonical() => DataJson.Hash(new RuleFingerprint<string, string, string, string, string, string,
        IOrderedEnumerable<string>, IOrderedEnumerable<string>, IOrderedEnumerable<string>, IOrderedEnumerable<string>,
        bool, string, string>(
        Name,
        Program.ToUpperInvariant(),
        Direction,
        Action,
        string.Join(",", Profile.Split(',').Select(p => p.Trim()).Order(StringComparer.OrdinalIgnoreCase)),
        Protocol,
        LocalPorts.Order(StringComparer.OrdinalIgnoreCase),
        RemotePorts.Order(StringComparer.OrdinalIgnoreCase),
        LocalAddresses.Order(StringComparer.OrdinalIgnoreCase),
        RemoteAddresses.Order(StringComparer.OrdinalIgnoreCase),
        Enabled,
        Package.ToUpperInvariant(),
        Service.ToUpperInvariant()));

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 256 || Name.IndexOfAny(['\0', '\r', '\n']) >= 0)
            throw new IOException(Strings.RuleNameInvalid);
        // Apart from the keywords "Any" and "System", the program must be a fully qualified path
        // with no wildcard characters or NUL.
        if (Program is not ("Any" or "System") &&
            (!Path.IsPathFullyQualified(Program) || Program.Contains('*') || Program.Contains('?') || Program.Contains('\0')))
            throw new IOException(Strings.ChooseProgramPathOrAny);
        // A package SID is "S-1-15-2" followed by exactly seven dash-separated numeric parts of 1
        // to 10 digits each.
        if (Package.Length > 0 && !Regex.IsMatch(Package, @"^S-1-15-2(-\d{1,10}){7}$"))
            throw new IOException(Strings.PackageSidInvalid);
        if (Service.Length > 0 && !Regex.IsMatch(Service, @"^[A-Za-z0-9_.\-]{1,256}$"))
            throw new IOException(Strings.ServiceNameInvalid);
        if (Direction is not ("Inbound" or "Outbound") || Action is not ("Allow" or "Block") ||
            Protocol is not ("TCP" or "UDP" or "Any" or "ICMPv4" or "ICMPv6"))
            throw new IOException(Strings.RuleDirectionActionProtocolInvalid);
        if (Profile.Split(',').Any(p => p.Trim() is not ("Domain" or "Private" or "Public" or "Any")))
            throw new IOException(Strings.ProfileInvalid);
        foreach (var list in new[] { LocalPorts, RemotePorts })
        {
            // Each port list must hold between 1 and 128 entries, so an empty list is rejected
            // rather than read as any port.
            if (list is null || list.Length > 128 || list.Length == 0)
                throw new IOException(Strings.PortListInvalid);
            foreach (var port in list)
            {
                if (port == "Any")
                    continue;
                // A port is one ushort value or a "low-high" range. "80-443" passes, while
                // "443-80", "70000", "1-2-3" and "" each fail.
                var range = port.Split('-');
                if (range.Length > 2 || range.Any(p => !ushort.TryParse(p, out _)) ||
                    (range.Length == 2 && ushort.Parse(range[0], CultureInfo.InvariantCulture) > ushort.Parse(range[1], CultureInfo.InvariantCulture)))
                    throw new IOException(Strings.PortRangeInvalid);
            }
        }
        // For ICMP or Any protocols, both port lists must contain only "Any".
        if (Protocol is not ("TCP" or "UDP") && (LocalPorts.Any(p => p != "Any") || RemotePorts.Any(p => p != "Any")))
            throw new IOException(Strings.PortsOnlyTcpUdp);
        foreach (var list in new[] { LocalAddresses, RemoteAddresses })
        {
            if (list is null || list.Length > 128 || list.Length == 0)
                throw new IOException(Strings.AddressListInvalid);
            foreach (var value in list)
            {
                if (value is "Any" or "LocalSubnet")
                    continue;
                var parts = value.Split('/');
                if (parts.Length <= 2 && IPAddress.TryParse(parts[0], out var ip) &&
                    (parts.Length == 1 || (int.TryParse(parts[1], out var prefix) && prefix >= 0 && prefix <= (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128))))
                    continue;
                throw new IOException(Strings.AddressFormatInvalid);
            }
        }
    }
}
