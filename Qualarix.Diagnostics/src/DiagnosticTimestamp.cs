using System.Globalization;

namespace Qualarix.Diagnostics;

/// <summary>
/// The UTC session stamp carried in diagnostic log file names: basic ISO 8601 with milliseconds,
/// e.g. "20240101T120000.123Z", always 20 characters (DiagnosticLogContract counts back by that width).
/// </summary>
internal static class DiagnosticTimestamp
{
    private const string FileStampFormat = "yyyyMMdd'T'HHmmss.fff'Z'";

    public static string CreateFileStamp(DateTimeOffset utc) =>
        utc.UtcDateTime.ToString(FileStampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the exact spelling CreateFileStamp gives, so one instant maps to one file name;
    /// returns false, never throws, for anything else.
    /// </summary>
    public static bool TryParseFileStamp(ReadOnlySpan<char> s, out DateTimeOffset utc)
    {
        utc = default;
        if (s.Length != 20 ||
            !DateTime.TryParseExact(
                s,
                FileStampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTime parsed))
        {
            return false;
        }

        utc = new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc));
        return s.SequenceEqual(CreateFileStamp(utc).AsSpan());
    }
}
