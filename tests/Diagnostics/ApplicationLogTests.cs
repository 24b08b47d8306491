/*
 * Drives the process-wide ApplicationLog, which all tests here configure with the same directory
 * and name, since a different configuration is refused. Each level writes one line to a daily
 * file: timestamp with offset, level, thread, an optional bracketed source, then the message. An
 * exception's text follows on its own lines. The tests also show which arguments are refused and
 * how Escape rewrites special characters.
 */
using Qualarix.Diagnostics;

namespace Qualarix.Tests.Diagnostics;

public class ApplicationLogTests
{
    // ApplicationLog holds one configuration per process; every test here configures this one.
    private static readonly string LogsDirectory = Directory.CreateTempSubdirectory("qualarix-applog-").FullName;

    [Fact]
    public void Configure_ThenEachLevelWritesOneLineWithSourceToTheDailyFile()
    {
        ApplicationLog.Configure(LogsDirectory, "firewall-tests");
        // A repeat with the same values, spelled relative or not, is accepted.
        ApplicationLog.Configure(Path.GetRelativePath(Environment.CurrentDirectory, LogsDirectory), "firewall-tests");
        // The marker picks out this test's lines from whatever else has been written to the shared
        // daily file.
        string marker = Guid.NewGuid().ToString("N");

        // The doubled braces leave a literal "{literal}" in the message, and the line shows it
        // unchanged, so messages are not used as format templates.
        ApplicationLog.Debug($"{marker} debug {{literal}}", "Rules");
        ApplicationLog.Info($"{marker} info");
        ApplicationLog.Warning($"{marker} warn", new InvalidOperationException("first cause"), "Pipe");
        ApplicationLog.Error($"{marker} error", new IOException("second cause"));

        Assert.Equal(LogsDirectory, ApplicationLog.LogsDirectoryPath);
        string file = Assert.Single(Directory.GetFiles(LogsDirectory, "firewall-tests-*.log"));
        Assert.Matches(@"^firewall-tests-\d{8}\.log$", Path.GetFileName(file));
        using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        string[] lines = new StreamReader(stream).ReadToEnd().Split('\n');
        string[] mine = lines.Where(line => line.Contains(marker)).ToArray();
        Assert.Equal(4, mine.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\dT[0-9:.]+[+-]\d\d:\d\d \[DEBUG\] \[T\d+\] \[Rules\] \w+ debug \{literal\}$", mine[0]);
        Assert.Matches(@" \[INFO\] \[T\d+\] \w+ info$", mine[1]);
        Assert.Matches(@" \[WARN\] \[T\d+\] \[Pipe\] \w+ warn$", mine[2]);
        Assert.Matches(@" \[ERROR\] \[T\d+\] \w+ error$", mine[3]);
        // The exception text does not carry the marker, so it is looked for among all lines.
        Assert.Contains(lines, line => line.StartsWith("System.InvalidOperationException: first cause"));
        Assert.Contains(lines, line => line.StartsWith("System.IO.IOException: second cause"));
    }

    [Fact]
    public void Configure_RefusesAnotherConfigurationAndBadArguments()
    {
        ApplicationLog.Configure(LogsDirectory, "firewall-tests");

        Assert.Throws<InvalidOperationException>(() => ApplicationLog.Configure(LogsDirectory, "other"));
        // A different third argument counts as another configuration just as a different name
        // does.
        Assert.Throws<InvalidOperationException>(() => ApplicationLog.Configure(LogsDirectory, "firewall-tests", 3));
        Assert.Throws<ArgumentException>(() => ApplicationLog.Configure(LogsDirectory, "logs/firewall"));
        Assert.Throws<ArgumentException>(() => ApplicationLog.Configure(LogsDirectory, ".."));
        Assert.Throws<ArgumentOutOfRangeException>(() => ApplicationLog.Configure(LogsDirectory, "firewall-tests", 0));
        Assert.Throws<ArgumentException>(() => ApplicationLog.Info(" "));
        // Backslash, double quote, CR and LF come back as backslash escapes.
        Assert.Equal(@"a\\b \""q\"" \r\n", ApplicationLog.Escape("a\\b \"q\" \r\n"));
    }
}
