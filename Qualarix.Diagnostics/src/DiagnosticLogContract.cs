/*
 * Defines the naming, encoding and line-format rules for diagnostic log files, builds the
 * canonical file name for a session, and parses names back with strict round-trip checks.
 * CreateFileName and TryParseFileName share one field order: category token, format version,
 * producer token, a stamp from DiagnosticTimestamp, process id, UUIDv7 session id and an optional
 * "_NNN" segment suffix. Two further parsers only recognise pre-release name shapes for cleanup
 * and return just yes or no. Each method that takes a category first passes it through
 * ValidateCategory, so only the five declared categories are accepted. The shared helpers reject
 * leading zeros, signs, uppercase hex and non-v7 UUIDs.
 */
using System.Globalization;
using System.Text;

namespace Qualarix.Diagnostics;

internal static class DiagnosticLogContract
{
    /// <summary>
    /// Written into every created name; TryParseFileName accepts any positive version, but the
    /// producerless cleanup parser matches only this value.
    /// </summary>
    public const int CurrentLogFormatVersion = 1;
    public const int MaximumSegmentCountPerSession = 4;

    public const string FileNamePattern =
        "{fileNameCategoryToken}-format-version{logFormatVersionInvariantDecimal}" +
        "-producer-{producerToken}" +
        "-{sessionStartedAtUtcBasicIso8601Milliseconds}" +
        "-process{processIdInvariantDecimal}" +
        "-session{sessionIdCanonicalLowercaseUuidV7Hex32}" +
        "{optionalRolledSegmentSuffix}.log";

    /// <summary>
    /// CreateFileName never appends this suffix; the parsers accept it only as a positive index of
    /// at least three digits, such as "_001" or "_1000", and reject "_1" or "_000".
    /// </summary>
    public const string RolledSegmentSuffixPattern = "_{segmentIndexInvariantDecimalMinimumWidth3}";

    public const string TextEncodingName = "utf-8";
    public const bool WritesByteOrderMark = false;
    public const string LineEndingName = "crlf";

    /// <summary>
    /// In Serilog ":l" renders strings without quotes and ":lj" renders the message literally with
    /// structured values as JSON; each event ends with an explicit CRLF, matching LineEndingName,
    /// followed by any exception text.
    /// </summary>
    public const string SerilogEventOutputTemplate =
        "[{UtcTimestamp:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}] [pid:{ProcessId}] [tid:{ThreadId}] [{Source:l}] {Message:lj}\r\n{Exception}";

    internal const string PreReleaseInteractionDisableMarkerFileName = "disable-interaction-debug.txt";
    internal const string PreReleaseThumbnailDisableMarkerFileName = "disable-thumbnail-debug.txt";
    internal const string PreReleaseThumbnailDirectoryNameForCleanup = "Thumbnails";
    /// <summary>
    /// Same layout as FileNamePattern but with no producer field and the version fixed at 1; only
    /// TryParsePreReleaseProducerlessFileNameForCleanup reads names of this shape.
    /// </summary>
    internal const string PreReleaseProducerlessLogFileNamePatternForCleanup =
        "{fileNameCategoryToken}-format-version1" +
        "-{sessionStartedAtUtcBasicIso8601Milliseconds}" +
        "-process{processIdInvariantDecimal}" +
        "-session{sessionIdCanonicalLowercaseUuidV7Hex32}" +
        "{optionalRolledSegmentSuffix}.log";
    /// <summary>
    /// Differs from current names: the category token ends in "-debug", the timestamp has no zone,
    /// the process marker is "-pid" and there is no session id.
    /// </summary>
    internal const string PreReleaseDebugLogFileNamePatternForCleanup =
        "{preReleaseFileNameCategoryToken}-{sessionStartedAtUnspecifiedBasicDateTimeMilliseconds}" +
        "-pid{processIdInvariantDecimal}" +
        "{optionalRolledSegmentSuffix}.log";
    internal const string PreReleaseCleanupDispositionName = "delete-only-pre-release-tombstone";

    public static DiagnosticLogCategory Interaction { get; } = new(
        "Interaction",
        "interaction");

    public static DiagnosticLogCategory Runtime { get; } = new(
        "Runtime",
        "runtime");

    public static DiagnosticLogCategory Startup { get; } = new(
        "Startup",
        "startup");

    public static DiagnosticLogCategory Thumbnail { get; } = new(
        "Thumbnail",
        "thumbnail");

    public static DiagnosticLogCategory Timeline { get; } = new(
        "Timeline",
        "timeline");

    /// <summary>
    /// The closed set that ValidateCategory checks membership against; it is wrapped read-only so
    /// callers cannot add categories.
    /// </summary>
    public static IReadOnlyList<DiagnosticLogCategory> Categories { get; } = Array.AsReadOnly(
    [
        Interaction,
        Runtime,
        Startup,
        Thumbnail,
        Timeline
    ]);

    /// <summary>
    /// Each input is validated before concatenation, so no name is built from a non-canonical
    /// producer token, a non-positive process id or a non-v7 session; the result never carries a
    /// rolled segment suffix.
    /// </summary>
    public static string CreateFileName(
        DiagnosticLogCategory category,
        string producerToken,
        DateTimeOffset sessionStartedAtUtc,
        int processId,
        Guid sessionId)
    {
        ValidateCategory(category);
        if (!IsCanonicalProducerToken(producerToken.AsSpan()))
        {
            throw new ArgumentException(
                "诊断日志 producer token 必须是规范的小写 kebab-case token。",
                nameof(producerToken));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(processId);
        if (!IsUuidV7(sessionId))
        {
            throw new ArgumentException("诊断日志会话 ID 必须是 RFC 4122 variant 的 UUIDv7。",
                nameof(sessionId));
        }

        // Invariant culture keeps the digits ASCII under any current culture, and "N" gives 32
        // lowercase hex digits without hyphens, the form the parsers compare against.
        return category.FileNameCategoryToken +
            "-format-version" + CurrentLogFormatVersion.ToString(
                CultureInfo.InvariantCulture) +
            "-producer-" + producerToken +
            "-" + DiagnosticTimestamp.CreateFileStamp(sessionStartedAtUtc) +
            "-process" + processId.ToString(CultureInfo.InvariantCulture) +
            "-session" + sessionId.ToString("N") + ".log";
    }

    /// <summary>
    /// Walks the name left to right, slicing a span at each marker, and returns false at the first
    /// deviation instead of throwing; parsed stays default on failure. The category must be
    /// supplied because its token is matched as a fixed prefix.
    /// </summary>
    public static bool TryParseFileName(
        string fileName,
        DiagnosticLogCategory expectedCategory,
        out DiagnosticLogFileName parsed)
    {
        parsed = default;
        ValidateCategory(expectedCategory);
        if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".log", StringComparison.Ordinal))
        {
            return false;
        }

        string versionPrefix = expectedCategory.FileNameCategoryToken + "-format-version";
        if (!fileName.StartsWith(versionPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        const string suffix = ".log";
        // The span excludes the already checked prefix and the ".log" extension.
        ReadOnlySpan<char> remaining = fileName.AsSpan(
            versionPrefix.Length,
            fileName.Length - versionPrefix.Length - suffix.Length);
        // The version is everything up to the first hyphen; an empty version (index 0) or a
        // missing hyphen (-1) fails.
        int versionSeparatorIndex = remaining.IndexOf('-');
        if (versionSeparatorIndex <= 0 ||
            !TryParseCanonicalPositiveInteger(
                remaining[..versionSeparatorIndex],
                out int logFormatVersion))
        {
            return false;
        }

        remaining = remaining[(versionSeparatorIndex + 1)..];
        if (!remaining.StartsWith("producer-".AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }

        // The last "-process" is the marker: a producer token such as "processor" may hold the
        // same text, while the process id and session fields after the marker cannot.
        const string processMarker = "-process";
        int processMarkerIndex = remaining.LastIndexOf(
            processMarker.AsSpan(),
            StringComparison.Ordinal);
        // A marker at index 0 would leave no room for the producer and stamp.
        if (processMarkerIndex <= 0)
        {
            return false;
        }

        // The stamp is taken as exactly this many characters, so the producer token ends one
        // hyphen before it; for example "producer-app-" plus a 20-character stamp is 33 long,
        // giving separator index 12 and token "app".
        const int fileStampLength = 20;
        ReadOnlySpan<char> producerAndTimestamp = remaining[..processMarkerIndex];
        int producerSeparatorIndex = producerAndTimestamp.Length -
            fileStampLength - 1;
        // An index of 9 or less would leave an empty token; the hyphen check catches a stamp of
        // the wrong length.
        if (producerSeparatorIndex <= "producer-".Length ||
            producerAndTimestamp[producerSeparatorIndex] != '-')
        {
            return false;
        }

        int producerStart = "producer-".Length;
        ReadOnlySpan<char> producerToken = producerAndTimestamp[
            producerStart..producerSeparatorIndex];
        if (!IsCanonicalProducerToken(producerToken))
        {
            return false;
        }

        if (!DiagnosticTimestamp.TryParseFileStamp(
                producerAndTimestamp[(producerSeparatorIndex + 1)..],
                out DateTimeOffset sessionStartedAtUtc))
        {
            return false;
        }

        ReadOnlySpan<char> processAndSession = remaining[
            (processMarkerIndex + processMarker.Length)..];
        const string sessionMarker = "-session";
        // The first "-session" is safe here because the process id digits before it cannot contain
        // that text.
        int sessionMarkerIndex = processAndSession.IndexOf(
            sessionMarker.AsSpan(),
            StringComparison.Ordinal);
        if (sessionMarkerIndex <= 0)
        {
            return false;
        }

        if (!TryParseCanonicalPositiveInteger(
                processAndSession[..sessionMarkerIndex],
                out int processId))
        {
            return false;
        }

        ReadOnlySpan<char> sessionAndSuffix = processAndSession[
            (sessionMarkerIndex + sessionMarker.Length)..];
        // '_' separates the session hex from the segment index, and neither hex digits nor the
        // index can contain it.
        int segmentSeparatorIndex = sessionAndSuffix.IndexOf('_');
        ReadOnlySpan<char> sessionToken = segmentSeparatorIndex < 0
            ? sessionAndSuffix
            : sessionAndSuffix[..segmentSeparatorIndex];
        // Guid.TryParseExact with "N" also accepts uppercase hex, so the comparison with
        // ToString("N") is what rejects uppercase and keeps one name form per session id.
        if (sessionToken.Length != 32 ||
            !Guid.TryParseExact(sessionToken, "N", out Guid sessionId) ||
            !IsUuidV7(sessionId) ||
            !sessionToken.SequenceEqual(sessionId.ToString("N").AsSpan()))
        {
            return false;
        }

        // Zero marks the base segment, since the suffix parser never yields zero.
        int rolledSegmentIndex = 0;
        if (segmentSeparatorIndex >= 0 &&
            !TryParseCanonicalRolledSegmentIndex(
                sessionAndSuffix[(segmentSeparatorIndex + 1)..],
                out rolledSegmentIndex))
        {
            return false;
        }

        parsed = new DiagnosticLogFileName(
            expectedCategory,
            logFormatVersion,
            producerToken.ToString(),
            sessionStartedAtUtc,
            processId,
            sessionId,
            rolledSegmentIndex);
        return true;
    }

    /// <summary>
    /// Same field walk as TryParseFileName for names with no producer field and the version fixed
    /// at CurrentLogFormatVersion; unlike it, this takes the first "-process" and requires all text
    /// before it to parse as a file stamp.
    /// </summary>
    internal static bool TryParsePreReleaseProducerlessFileNameForCleanup(
        string fileName,
        DiagnosticLogCategory expectedCategory)
    {
        ValidateCategory(expectedCategory);
        if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".log", StringComparison.Ordinal))
        {
            return false;
        }

        string versionPrefix =
            expectedCategory.FileNameCategoryToken +
            "-format-version" +
            CurrentLogFormatVersion.ToString(CultureInfo.InvariantCulture) +
            "-";
        if (!fileName.StartsWith(versionPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        const string suffix = ".log";
        ReadOnlySpan<char> remaining = fileName.AsSpan(
            versionPrefix.Length,
            fileName.Length - versionPrefix.Length - suffix.Length);
        const string processMarker = "-process";
        int processMarkerIndex = remaining.IndexOf(
            processMarker.AsSpan(),
            StringComparison.Ordinal);
        if (processMarkerIndex <= 0 ||
            !DiagnosticTimestamp.TryParseFileStamp(
                remaining[..processMarkerIndex],
                out _))
        {
            return false;
        }

        ReadOnlySpan<char> processAndSession = remaining[
            (processMarkerIndex + processMarker.Length)..];
        const string sessionMarker = "-session";
        int sessionMarkerIndex = processAndSession.IndexOf(
            sessionMarker.AsSpan(),
            StringComparison.Ordinal);
        if (sessionMarkerIndex <= 0 ||
            !TryParseCanonicalPositiveInteger(
                processAndSession[..sessionMarkerIndex],
                out _))
        {
            return false;
        }

        ReadOnlySpan<char> sessionAndSuffix = processAndSession[
            (sessionMarkerIndex + sessionMarker.Length)..];
        int segmentSeparatorIndex = sessionAndSuffix.IndexOf('_');
        ReadOnlySpan<char> sessionToken = segmentSeparatorIndex < 0
            ? sessionAndSuffix
            : sessionAndSuffix[..segmentSeparatorIndex];
        if (sessionToken.Length != 32 ||
            !Guid.TryParseExact(sessionToken, "N", out Guid sessionId) ||
            !IsUuidV7(sessionId) ||
            !sessionToken.SequenceEqual(sessionId.ToString("N").AsSpan()))
        {
            return false;
        }

        return segmentSeparatorIndex < 0
            || TryParseCanonicalRolledSegmentIndex(
                sessionAndSuffix[(segmentSeparatorIndex + 1)..],
                out _);
    }

    /// <summary>
    /// Matches names shaped like
    /// "&lt;category&gt;-debug-yyyyMMdd-HHmmss-fff-pid&lt;id&gt;[_NNN].log"; the timestamp has a
    /// fixed 19-character width, so positions are computed rather than searched.
    /// </summary>
    internal static bool TryParsePreReleaseFileNameForCleanup(
        string fileName,
        DiagnosticLogCategory expectedCategory)
    {
        const string DateTimeFileNameFormat = "yyyyMMdd-HHmmss-fff";
        ValidateCategory(expectedCategory);
        if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".log", StringComparison.Ordinal))
        {
            return false;
        }

        string categoryPrefix =
            GetPreReleaseFileNameCategoryTokenForCleanup(expectedCategory) +
            "-";
        if (!fileName.StartsWith(categoryPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        const string suffix = ".log";
        ReadOnlySpan<char> remaining = fileName.AsSpan(
            categoryPrefix.Length,
            fileName.Length - categoryPrefix.Length - suffix.Length);
        const string processMarker = "-pid";
        // Requires "-pid" directly after the 19-character timestamp and at least one character
        // after it.
        if (remaining.Length <= DateTimeFileNameFormat.Length + processMarker.Length ||
            !remaining.Slice(DateTimeFileNameFormat.Length, processMarker.Length)
                .SequenceEqual(processMarker.AsSpan()))
        {
            return false;
        }

        ReadOnlySpan<char> timestamp = remaining[..DateTimeFileNameFormat.Length];
        // Formatting the parsed value again and comparing rejects text that parses but is not in
        // the exact canonical form.
        if (!DateTime.TryParseExact(
                timestamp,
                DateTimeFileNameFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime sessionStartedAtUnspecified) ||
            !timestamp.SequenceEqual(sessionStartedAtUnspecified.ToString(
                DateTimeFileNameFormat,
                CultureInfo.InvariantCulture).AsSpan()))
        {
            return false;
        }

        ReadOnlySpan<char> processAndSuffix = remaining[
            (DateTimeFileNameFormat.Length + processMarker.Length)..];
        int segmentSeparatorIndex = processAndSuffix.IndexOf('_');
        ReadOnlySpan<char> processToken = segmentSeparatorIndex < 0
            ? processAndSuffix
            : processAndSuffix[..segmentSeparatorIndex];
        if (!TryParseCanonicalPositiveInteger(
                processToken,
                out _))
        {
            return false;
        }

        return segmentSeparatorIndex < 0
            || TryParseCanonicalRolledSegmentIndex(
                processAndSuffix[(segmentSeparatorIndex + 1)..],
                out _);
    }

    /// <summary>
    /// Accepts only a positive index of at least three digits: "001" and "1000" pass, while "1",
    /// "000" and "0001" fail, because D3 pads to three digits but never beyond the needed width.
    /// </summary>
    private static bool TryParseCanonicalRolledSegmentIndex(
        ReadOnlySpan<char> value,
        out int result)
    {
        result = 0;
        return int.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out result) &&
            result > 0 &&
            value.SequenceEqual(
                result.ToString("D3", CultureInfo.InvariantCulture).AsSpan());
    }

    /// <summary>
    /// Maps each declared category, compared with ==, to its pre-release token; any other category
    /// ends in the same exception as ValidateCategory.
    /// </summary>
    internal static string GetPreReleaseFileNameCategoryTokenForCleanup(
        DiagnosticLogCategory category)
    {
        ValidateCategory(category);
        if (category == Interaction)
        {
            return "interaction-debug";
        }

        if (category == Runtime)
        {
            return "runtime-debug";
        }

        if (category == Startup)
        {
            return "startup-debug";
        }

        if (category == Thumbnail)
        {
            return "thumbnail-debug";
        }

        if (category == Timeline)
        {
            return "timeline-debug";
        }

        throw new ArgumentException(
            "诊断日志类别必须由 DiagnosticLogContract 的闭集声明。",
            nameof(category));
    }

    /// <summary>
    /// Only Interaction and Thumbnail map to a marker file name; every other category returns null.
    /// </summary>
    internal static string? GetPreReleaseDisableMarkerFileNameForCleanup(
        DiagnosticLogCategory category)
    {
        ValidateCategory(category);
        if (category == Interaction)
        {
            return PreReleaseInteractionDisableMarkerFileName;
        }

        if (category == Thumbnail)
        {
            return PreReleaseThumbnailDisableMarkerFileName;
        }

        return null;
    }

    /// <summary>
    /// Rejects empty text and any leading zero (so "0" and "007"); NumberStyles.None rejects signs,
    /// whitespace and separators, and values beyond int.MaxValue fail TryParse.
    /// </summary>
    private static bool TryParseCanonicalPositiveInteger(
        ReadOnlySpan<char> value,
        out int result)
    {
        result = 0;
        return value.Length > 0 &&
            value[0] != '0' &&
            int.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out result) &&
            result > 0;
    }

    /// <summary>
    /// Lowercase kebab-case: runs of ASCII a-z and 0-9 joined by single hyphens, so "app-2" passes
    /// and "App", "-app", "app-" and "a--b" fail.
    /// </summary>
    internal static bool IsCanonicalProducerToken(ReadOnlySpan<char> value)
    {
        if (value.IsEmpty || value[0] == '-' || value[^1] == '-')
        {
            return false;
        }

        bool previousWasHyphen = false;
        foreach (char character in value)
        {
            if (character == '-')
            {
                if (previousWasHyphen)
                {
                    return false;
                }

                previousWasHyphen = true;
                continue;
            }

            if ((character is < 'a' or > 'z') && (character is < '0' or > '9'))
            {
                return false;
            }

            previousWasHyphen = false;
        }

        return true;
    }

    /// <summary>
    /// Reads nibbles from the "N" form: index 12 is the UUID version digit and index 16 the variant
    /// digit, which is 8 to b for the RFC 4122 variant; Guid.Empty fails early.
    /// </summary>
    private static bool IsUuidV7(Guid value)
    {
        if (value == Guid.Empty)
        {
            return false;
        }

        string text = value.ToString("N");
        return text[12] == '7' && text[16] is '8' or '9' or 'a' or 'b';
    }

    /// <summary>
    /// Throws rather than returning false, so even the Try methods throw on an undeclared category.
    /// The directory name must be a single path segment, not "." or "..", with no invalid file name
    /// characters.
    /// </summary>
    private static void ValidateCategory(DiagnosticLogCategory category)
    {
        if (!Categories.Contains(category))
        {
            throw new ArgumentException(
                "诊断日志类别必须由 DiagnosticLogContract 的闭集声明。",
                nameof(category));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(category.DirectoryName);
        ArgumentException.ThrowIfNullOrWhiteSpace(category.FileNameCategoryToken);
        if (category.DirectoryName is "." or ".." ||
            category.DirectoryName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("诊断日志类别目录名无效。", nameof(category));
        }

        if (category.FileNameCategoryToken.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-'))
        {
            throw new ArgumentException(
                "诊断日志文件类别 token 只能包含 ASCII 字母、数字和连字符。",
                nameof(category));
        }
    }

    /// <summary>
    /// Agrees with TextEncodingName and WritesByteOrderMark: UTF-8 that emits no BOM.
    /// </summary>
    public static Encoding TextEncoding { get; } = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false);
}
