using System.Reflection;
using System.Text.RegularExpressions;

namespace Qualarix.Diagnostics;

/// <summary>
/// Where this process writes its diagnostic categories: one file per category under the configured
/// application log directory, &lt;logs&gt;/&lt;category directory&gt;/&lt;contract file name&gt;, named with
/// this process's producer token and one session (start time and UUIDv7) shared by all categories.
/// </summary>
internal static class DiagnosticLogPaths
{
    private static readonly DateTimeOffset SessionStartedAtUtc = DateTimeOffset.UtcNow;
    private static readonly Guid SessionId = Guid.CreateVersion7();
    private static readonly Lazy<string> ProducerToken = new(CreateProducerToken);

    /// <summary>
    /// The entry program's name in the contract's lowercase kebab form, e.g. "Qualarix.AppFirewall"
    /// gives "qualarix-appfirewall", so programs sharing a log directory keep apart.
    /// </summary>
    public static string GetProducerToken() => ProducerToken.Value;

    /// <summary>Null while ApplicationLog has no directory, so nothing is written before it is configured.</summary>
    public static string? GetCategoryDirectory(DiagnosticLogCategory category)
    {
        string logsDirectoryPath;
        try
        {
            logsDirectoryPath = ApplicationLog.LogsDirectoryPath;
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        return Path.Combine(logsDirectoryPath, category.DirectoryName);
    }

    public static string? GetLogFilePath(DiagnosticLogCategory category)
    {
        string? directory = GetCategoryDirectory(category);
        return directory is null
            ? null
            : Path.Combine(directory, DiagnosticLogContract.CreateFileName(
                category,
                GetProducerToken(),
                SessionStartedAtUtc,
                Environment.ProcessId,
                SessionId));
    }

    private static string CreateProducerToken()
    {
        string name = Assembly.GetEntryAssembly()?.GetName().Name
            ?? Path.GetFileNameWithoutExtension(Environment.ProcessPath)
            ?? string.Empty;
        // Every run of other characters becomes one hyphen, so the token has no empty groups.
        string token = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return token.Length == 0 ? "process" : token;
    }
}
