/*
 * Picks how the process runs: a one-shot restore of defaults, a console run until a line is read,
 * or a Windows service whose engine starts in the background and is awaited and disposed on stop
 * or shutdown. Exit codes are 0 for success, 1 for a failed restore and 2 for an interactive start
 * without a recognised switch.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Qualarix.AppFirewall.Service.Properties;

namespace Qualarix.AppFirewall.Service;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The list patterns match exactly one argument; extra arguments fall through to the later
        // checks.
        if (args is ["--restore-defaults"])
        {
            return RestoreDefaultsAsync().GetAwaiter().GetResult();
        }

        if (args is ["--console"])
        {
            return RunConsoleAsync().GetAwaiter().GetResult();
        }

        if (Environment.UserInteractive)
        {
            return 2;
        }

        ServiceBase.Run(new FirewallService());
        return 0;
    }

    private static async Task<int> RestoreDefaultsAsync()
    {
        // Any failure while loading or restoring yields exit code 1 without reporting the
        // exception.
        try
        {
            await using var engine = new Engine();
            await engine.LoadAsync(CancellationToken.None);
            await engine.DisableAskModeAsync(CancellationToken.None);
            await engine.RemoveTransientRulesAsync();
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    private static async Task<int> RunConsoleAsync()
    {
        await using var engine = new Engine();
        await engine.StartAsync();
        // ReadLine also returns on end of input; leaving the method disposes the engine through
        // await using.
        Console.ReadLine();
        return 0;
    }
}

internal sealed class FirewallService : ServiceBase
{
    private Engine? _engine;
    private Task? _startup;

    public FirewallService()
    {
        ServiceName = "Qualarix.AppFirewall";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _engine = new Engine();
        // OnStart returns without waiting for startup; the task is kept so Shutdown can wait for
        // it.
        _startup = Task.Run(_engine.StartAsync);
    }

    protected override void OnStop() => Shutdown();

    protected override void OnShutdown() => Shutdown();

    private void Shutdown()
    {
        RequestAdditionalTime(20_000);
        try
        {
            // Waits for startup so disposal does not overlap it; a startup failure is swallowed so
            // disposal still runs.
            _startup?.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }

        _engine?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // Clearing the field makes a later stop or shutdown call skip disposal.
        _engine = null;
    }
}
