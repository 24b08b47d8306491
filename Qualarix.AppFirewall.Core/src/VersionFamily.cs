namespace Qualarix.AppFirewall;

/// <summary>
/// Versions of one program that installers place side by side in version-named folders, e.g.
/// ...\App\app-1.2.3\App.exe and ...\App\app-1.2.4\App.exe: same file name, same parent's parent,
/// and folder names equal once digits and dots are dropped.
/// </summary>
public static class VersionFamily
{
    public static bool AreSiblings(string? program, string path) =>
        program is not null && !program.Equals(path, StringComparison.OrdinalIgnoreCase)
        && Family(program) is { } family && family == Family(path);

    /// <summary>
    /// Sibling executables present on disk now, the program itself excluded.
    /// </summary>
    public static IEnumerable<string> Siblings(string? program)
    {
        if (program is null || Family(program) is not { } family) return [];
        string root = Path.GetDirectoryName(Path.GetDirectoryName(program))!;
        string name = Path.GetFileName(program);
        try
        {
            return Directory.EnumerateDirectories(root)
                .Select(folder => Path.Combine(folder, name))
                .Where(candidate => File.Exists(candidate) && Family(candidate) == family
                    && !candidate.Equals(program, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    // Null for a path whose folder name carries no version number.
    private static (string Root, string Stem, string Name)? Family(string path)
    {
        if (!Path.IsPathFullyQualified(path)) return null;
        string? folder = Path.GetDirectoryName(path);
        string? root = Path.GetDirectoryName(folder);
        if (folder is null || root is null) return null;
        string version = Path.GetFileName(folder);
        if (!version.Any(char.IsAsciiDigit)) return null;
        return (root.ToUpperInvariant(), new string(version.Where(c => !char.IsAsciiDigit(c) && c != '.').ToArray()).ToUpperInvariant(),
            Path.GetFileName(path).ToUpperInvariant());
    }
}
