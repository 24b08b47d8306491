/*
 * Fixes the diagnostic log file naming contract: a name holds the category, format version,
 * producer token, a UTC file stamp, the process id, a UUIDv7 session, and optionally a rolled
 * segment index. CreateFileName builds the name and TryParseFileName must read it back into the
 * same values. Each refused spelling differs from a valid name in one part. The tests also cover
 * which producer tokens, sessions and categories CreateFileName refuses, and the one spelling of
 * the file stamp that parses.
 */
using Qualarix.Diagnostics;

namespace Qualarix.Tests.Diagnostics;

public class DiagnosticLogContractTests
{
    /// <summary>
    /// The third group begins with 7, the UUID version digit; the refused case that swaps in 4
    /// shows that only version 7 is taken.
    /// </summary>
    internal static readonly Guid SessionId = Guid.Parse("0190cafe-0000-7abc-8def-0123456789ab");
    /// <summary>
    /// 05:04:05.123 at +02:00 is 03:04:05.123 UTC, the stamp that appears in ValidName.
    /// </summary>
    internal static readonly DateTimeOffset SessionStart = new(2024, 1, 2, 5, 4, 5, 123, TimeSpan.FromHours(2));
    private const string ValidName =
        "interaction-format-version1-producer-qualarix-app2-20240102T030405.123Z-process42-session0190cafe00007abc8def0123456789ab.log";

    [Fact]
    public void FileName_IsBuiltByThePatternAndParsedBack()
    {
        string name = DiagnosticLogContract.CreateFileName(
            DiagnosticLogContract.Interaction, "qualarix-app2", SessionStart, 42, SessionId);

        Assert.Equal(ValidName, name);
        // An unrolled file parses as format version 1 with segment index 0.
        Assert.True(DiagnosticLogContract.TryParseFileName(name, DiagnosticLogContract.Interaction, out DiagnosticLogFileName parsed));
        Assert.Equal(
            new DiagnosticLogFileName(DiagnosticLogContract.Interaction, 1, "qualarix-app2", SessionStart, 42, SessionId, 0),
            parsed);

        // The file sink's rolled segments carry "_NNN"; the parser reads the index back.
        Assert.True(DiagnosticLogContract.TryParseFileName(
            ValidName.Replace(".log", "_012.log"), DiagnosticLogContract.Interaction, out parsed));
        Assert.Equal(12, parsed.SegmentIndex);

        // A producer token that holds "process" is read back whole.
        Assert.True(DiagnosticLogContract.TryParseFileName(
            DiagnosticLogContract.CreateFileName(DiagnosticLogContract.Interaction, "processor", SessionStart, 42, SessionId),
            DiagnosticLogContract.Interaction, out parsed));
        // The token starts with "process", yet the parser does not stop there; the pid is found
        // after it.
        Assert.Equal("processor", parsed.ProducerToken);
    }

    [Theory]
    [InlineData("interaction-", "runtime-")]                        // another category
    [InlineData("-version1-", "-version01-")]                      // leading zero in the version
    [InlineData("qualarix-app2", "Qualarix-app2")]                 // producer not lowercase
    [InlineData("qualarix-app2", "qualarix--app2")]                // empty producer group
    [InlineData("producer-qualarix-app2", "producer-")]            // no producer
    [InlineData("20240102T030405.123Z", "20240102T030405.12Z")]    // short stamp
    [InlineData("20240102T030405.123Z", "20241302T030405.123Z")]   // month 13
    [InlineData("20240102T030405.123Z", "20240102 030405.123Z")]   // not the basic ISO form
    [InlineData("process42", "process042")]                        // leading zero in the pid
    [InlineData("process42", "process0")]                          // pid zero
    [InlineData("0190cafe00007abc", "0190CAFE00007ABC")]           // session not canonical lowercase
    [InlineData("00007abc8def", "00004abc8def")]                   // session is not UUIDv7
    [InlineData(".log", "_2.log")]                                 // segment below width 3
    [InlineData(".log", "_000.log")]                               // segment zero spelled as a roll
    [InlineData(".log", ".txt")]
    public void FileName_OffTheContract_IsRefused(string part, string replacement)
    {
        // Ordinal replacement, and the NotEqual check below confirms that the part was really
        // present in the name.
        string name = ValidName.Replace(part, replacement, StringComparison.Ordinal);

        Assert.NotEqual(ValidName, name);
        Assert.False(DiagnosticLogContract.TryParseFileName(name, DiagnosticLogContract.Interaction, out _));
    }

    [Theory]
    [InlineData("Qualarix")]
    [InlineData("a--b")]
    [InlineData("-a")]
    [InlineData("a-")]
    [InlineData("a_b")]
    [InlineData("")]
    public void CreateFileName_RefusesNonCanonicalProducerTokens(string producerToken)
    {
        // Each token breaks the shape of lowercase letters and digits in non-empty groups joined
        // by single hyphens.
        Assert.Throws<ArgumentException>(() => DiagnosticLogContract.CreateFileName(
            DiagnosticLogContract.Runtime, producerToken, SessionStart, 42, SessionId));
    }

    [Fact]
    public void CreateFileName_RefusesSessionsThatAreNotUuidV7AndForeignCategories()
    {
        // Guid.NewGuid makes a version 4 GUID, so it is refused as a session.
        Assert.Throws<ArgumentException>(() => DiagnosticLogContract.CreateFileName(
            DiagnosticLogContract.Runtime, "app", SessionStart, 42, Guid.NewGuid()));
        // A category built outside the contract is refused even though its names are well formed.
        Assert.Throws<ArgumentException>(() => DiagnosticLogContract.CreateFileName(
            new DiagnosticLogCategory("Other", "other"), "app", SessionStart, 42, SessionId));
    }

    [Fact]
    public void ProducerToken_OfThisProcess_IsAcceptedByTheContract()
    {
        string token = DiagnosticLogPaths.GetProducerToken();

        Assert.True(DiagnosticLogContract.IsCanonicalProducerToken(token));
        Assert.Contains(token, DiagnosticLogContract.CreateFileName(
            DiagnosticLogContract.Startup, token, SessionStart, Environment.ProcessId, Guid.CreateVersion7()));
    }

    [Fact]
    public void FileStamp_IsUtcWithMilliseconds_AndOnlyItsOwnSpellingParses()
    {
        // The stamp is written in UTC with milliseconds, whatever the offset of the input.
        string stamp = DiagnosticTimestamp.CreateFileStamp(SessionStart);

        Assert.Equal("20240102T030405.123Z", stamp);
        Assert.True(DiagnosticTimestamp.TryParseFileStamp(stamp, out DateTimeOffset parsed));
        // DateTimeOffset equality compares the instant, so the UTC result equals the +02:00 input,
        // and the next check confirms the offset is zero.
        Assert.Equal(SessionStart, parsed);
        Assert.Equal(TimeSpan.Zero, parsed.Offset);
        // Refused in turn: lowercase z, 30 February, a comma before the milliseconds, a trailing
        // character, and an empty string.
        foreach (string refused in new[] { "20240102T030405.123z", "20240230T030405.123Z", "20240102T030405,123Z", "20240102T030405.123Z0", "" })
        {
            Assert.False(DiagnosticTimestamp.TryParseFileStamp(refused, out _));
        }
    }
}
