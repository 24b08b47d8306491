using System.Net;
using System.Text.Json;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service;
using Qualarix.Tests.Core;

namespace Qualarix.Tests.Service;

/// <summary>
/// One test's service world in a temporary folder: the data folder (journal, state.json), the
/// NetSecurity stand-in's firewall file and the stubs/win32 event file. The settings are
/// process-wide, so service tests join the NetSecurity stand-in collection and never run side by
/// side.
/// </summary>
internal sealed class ServiceSandbox : IDisposable
{
    public readonly DirectoryInfo Folder = Directory.CreateTempSubdirectory("qualarix-service-");
    public readonly FirewallStore Firewall = new();
    private readonly Dictionary<string, ChangePlan> _plans = [];

    public ServiceSandbox()
    {
        NetSecurityStandIn.Use(Path.Combine(Folder.FullName, "firewall.json"));
        // The stand-ins read the native environment, which Environment.SetEnvironmentVariable
        // leaves untouched off Windows.
        Environment.SetEnvironmentVariable("QUALARIX_WIN32_EVENTS", EventFile);
        setenv("QUALARIX_WIN32_EVENTS", EventFile, 1);
        File.WriteAllText(EventFile, "");
        Journal.DirectoryPath = Path.Combine(Folder.FullName, "data");
    }

    [System.Runtime.InteropServices.DllImport("libc", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);

    public string EventFile => Path.Combine(Folder.FullName, "events.txt");

    /// <summary>
    /// Appends one line for the stubs/win32 stand-ins (format: their file headers).
    /// </summary>
    public void Event(string line) => File.AppendAllText(EventFile, line + "\n");

    public void Block(string path, string remote, int port = 443) =>
        Event($"block path={path} protocol=TCP local={Remote()} lport=50000 remote={remote} rport={port} direction=out filter=70001");

    /// <summary>
    /// A generated public-looking address, so no test depends on a fixed one.
    /// </summary>
    public static string Remote() => new IPAddress([(byte)Random.Shared.Next(11, 100), (byte)Random.Shared.Next(256),
        (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(1, 255)]).ToString();

    public static RuleEdit Edit(string name, string program = "/usr/bin/curl", bool enabled = true) => new(
        name, program, "Outbound", "Allow", "Any", "TCP", ["Any"], ["443"], ["Any"], ["Any"], enabled);

    /// <summary>
    /// One request through the engine's handler, the reply read back through JSON as a client
    /// reads it.
    /// </summary>
    public async Task<T> Call<T>(Engine engine, string method, object? data = null, bool authorized = true)
    {
        object result = await engine.HandleAsync(
            new RpcRequest(Guid.NewGuid().ToString("N"), method, DataJson.Element(data)), _plans, authorized);
        return DataJson.Element(result).Deserialize<T>(DataJson.Options)!;
    }

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public static async Task Until(Func<Task<bool>> condition, int seconds = 10)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !await condition() && DateTime.UtcNow < end;)
            await Task.Delay(100);
        Assert.True(await condition());
    }

    public void Dispose() => Folder.Delete(recursive: true);
}
