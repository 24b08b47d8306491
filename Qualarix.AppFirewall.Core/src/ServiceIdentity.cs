using Qualarix.Persistence;

namespace Qualarix.AppFirewall.Core;

/// <summary>
/// What the app and the service of one install know of each other. Both read it from this shared
/// assembly in the install folder, so a matching Build means the same build on both ends.
/// </summary>
public static class ServiceIdentity
{
    private static readonly ProductVersionInfo Version = ProductVersionInfo.FromAssembly(typeof(ServiceIdentity).Assembly);

    public static string Build => Version.BuildIdentity;

    /// <summary>
    /// The app's executable, started with --tray or --program.
    /// </summary>
    public static string ShellPath => Executable("Qualarix.AppFirewall");

    public static string ServicePath => Executable("Qualarix.AppFirewall.Service");

    // Executables carry no extension off Windows.
    private static string Executable(string name) =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
}

public static class AppVersion
{
    /// <summary>
    /// The product version without build metadata, e.g. "1.0.0".
    /// </summary>
    public static string Current { get; } = ProductVersionInfo.FromAssembly(typeof(AppVersion).Assembly).Version;
}
