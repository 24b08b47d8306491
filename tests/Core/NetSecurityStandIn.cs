using Qualarix.AppFirewall.Core;

namespace Qualarix.Tests.Core;

/// <summary>
/// Tests that run FirewallStore join this collection: the settings are environment variables of
/// the test process, so these tests must not run beside each other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class NetSecurityStandIn
{
    public const string Name = "NetSecurity stand-in";
    public const string FileVariable = "QUALARIX_NETSECURITY_FILE";

    /// <summary>
    /// Points FirewallStore at pwsh from .tools/ (stubs/build.sh installs it) and the
    /// stubs/NetSecurity module, keeping the firewall in the given JSON file.
    /// </summary>
    public static void Use(string file)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Qualarix.slnx")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("Qualarix.slnx");
        }

        Environment.SetEnvironmentVariable(FirewallStore.PowerShellVariable, Path.Combine(root, ".tools", "pwsh"));
        Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(root, "stubs"));
        Environment.SetEnvironmentVariable(FileVariable, file);
    }
}
