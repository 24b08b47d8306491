namespace Qualarix.Framework.IO;

/// <summary>
/// Resolves a file path to the one full spelling Windows opens it by, and a key that compares
/// paths the way Windows does (case-insensitively).
/// </summary>
internal static class WindowsPathComparisonKey
{
    /// <summary>
    /// Returns false for paths that do not name one file unambiguously: relative or drive-relative
    /// paths (they depend on process state), device paths (\\?\, \\.\), which skip normalization,
    /// alternate data streams, and directory paths ending in a separator.
    /// </summary>
    public static bool TryResolve(string path, out string resolvedFullPath, out string comparisonKey)
    {
        resolvedFullPath = comparisonKey = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0') || !Path.IsPathFullyQualified(path)
            || Path.EndsInDirectorySeparator(path))
            return false;

        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the plainest working path: the full path is its own key, because the
            // file system here compares names case-sensitively.
            resolvedFullPath = comparisonKey = Path.GetFullPath(path);
            return true;
        }

        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || path.StartsWith(@"\??\", StringComparison.Ordinal))
            return false;

        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // A colon past the drive designator names a stream of the file rather than the file.
        if (full.IndexOf(':', Path.GetPathRoot(full)!.Length) >= 0 || Path.EndsInDirectorySeparator(full))
            return false;

        resolvedFullPath = full;
        comparisonKey = full.ToUpperInvariant();
        return true;
    }
}
