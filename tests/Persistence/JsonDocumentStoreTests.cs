/*
 * Tests a JSON store that loads and saves one settings document at a fixed path and stamps it with
 * a format version header. Load always hands back a usable document with a status: missing,
 * loaded, quarantined or write-protected. It falls back to the factory default when the file is
 * absent, damaged or newer. Save writes atomically and rechecks the file on disk first. A newer
 * format on disk makes the store refuse writes for the rest of the session. Each test gets its own
 * temporary folder, which Dispose removes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Qualarix.Persistence;

namespace Qualarix.Tests.Persistence;

public sealed class JsonDocumentStoreTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Mode defaults to "ask", so a defaulted document is easy to tell apart from one read from
    /// disk.
    /// </summary>
    public sealed class Settings : IJsonDocument
    {
        public int FormatVersion { get; set; }
        public string Mode { get; set; } = "ask";
        public List<string> Trusted { get; set; } = [];
    }

    /// <summary>
    /// JsonSerializerOptions.Web uses camelCase names and case-insensitive reading, which is why
    /// hand-written files with "mode" or "FORMATVERSION" are understood.
    /// </summary>
    private static readonly JsonTypeInfo<Settings> TypeInfo =
        (JsonTypeInfo<Settings>)JsonSerializerOptions.Web.GetTypeInfo(typeof(Settings));

    /// <summary>
    /// Builds a store for Settings/settings.json with current format version 2 unless told
    /// otherwise. The normaliser sorts Trusted ordinally, so the saved curl-then-apt list comes
    /// back as apt-then-curl.
    /// </summary>
    private JsonDocumentStore<Settings> CreateStore(int formatVersion = 2) =>
        new(_temp.Combine("Settings", "settings.json"), TypeInfo,
            new JsonDocumentStoreOptions<Settings>(() => new Settings(), formatVersion,
                settings => settings.Trusted.Sort(StringComparer.Ordinal)));

    [Fact]
    public void SaveThenLoad_RoundTripsWithVersionHeaderAndLeavesNoTemporaryFile()
    {
        var store = CreateStore();
        // With no file yet, Load returns a fresh default stamped with the current version, not
        // null.
        var missing = store.Load();
        Assert.Equal(JsonDocumentLoadStatus.MissingDefault, missing.Status);
        Assert.Equal(2, missing.Document!.FormatVersion);

        Assert.True(store.Save(new Settings { Mode = "lockdown", Trusted = ["/usr/bin/curl", "/usr/bin/apt"] }));

        // The header must be the first property and appear exactly once, compared without case, so
        // the document's own FormatVersion is not written twice.
        using (var written = JsonDocument.Parse(File.ReadAllBytes(store.FilePath)))
        {
            var first = written.RootElement.EnumerateObject().First();
            Assert.Equal((JsonDocumentHeader.FormatVersionPropertyName, 2), (first.Name, first.Value.GetInt32()));
            Assert.Single(written.RootElement.EnumerateObject(),
                p => p.Name.Equals(JsonDocumentHeader.FormatVersionPropertyName, StringComparison.OrdinalIgnoreCase));
        }
        // Only the target file remains in the folder, so no temporary file from the atomic write
        // is left behind.
        Assert.Equal(["settings.json"], Directory.EnumerateFiles(Path.GetDirectoryName(store.FilePath)!).Select(Path.GetFileName));

        var loaded = CreateStore().Load();
        Assert.Equal(JsonDocumentLoadStatus.Loaded, loaded.Status);
        Assert.Equal(2, loaded.FileFormatVersion);
        Assert.Equal("lockdown", loaded.Document!.Mode);
        Assert.Equal(["/usr/bin/apt", "/usr/bin/curl"], loaded.Document.Trusted);
    }

    [Fact]
    public void Load_HeaderlessOlderFileIsReadAndStampedWithTheCurrentVersion()
    {
        var store = CreateStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        // A version-1 file loads; its version is kept in FileFormatVersion while the document
        // itself is raised to 2.
        File.WriteAllText(store.FilePath, """{"FORMATVERSION": 1, "mode": "allow"}""");

        var result = store.Load();

        Assert.Equal(JsonDocumentLoadStatus.Loaded, result.Status);
        Assert.Equal(1, result.FileFormatVersion);
        Assert.Equal(("allow", 2), (result.Document!.Mode, result.Document.FormatVersion));
        // A file with no header reports a null file version.
        File.WriteAllText(store.FilePath, """{"mode": "allow"}""");
        Assert.Null(store.Load().FileFormatVersion);
    }

    /// <summary>
    /// Each input fails in a different way (bad syntax, an array, a JSON null, a property of the
    /// wrong type), and all are treated as damage.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("[1, 2]")]
    [InlineData("null")]
    [InlineData("""{"mode": 5}""")]
    public void Load_DamagedFileIsQuarantinedAndDefaultsAreUsed(string content)
    {
        var store = CreateStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        File.WriteAllText(store.FilePath, content);

        var result = store.Load();

        Assert.Equal(JsonDocumentLoadStatus.Quarantined, result.Status);
        Assert.Equal("ask", result.Document!.Mode);
        Assert.False(File.Exists(store.FilePath));
        // The damaged file is moved to a sibling named with a .corrupt- suffix, byte for byte, and
        // the store stays writable.
        Assert.StartsWith(store.FilePath + ".corrupt-", result.QuarantinePath);
        Assert.Equal(content, File.ReadAllText(result.QuarantinePath!));
        Assert.False(store.IsWriteProtected);
        Assert.True(store.Save(result.Document));
    }

    [Fact]
    public void Quarantine_NameCollisionGetsNumberedSuffix()
    {
        var path = _temp.Combine("doc.json");
        // The offset is removed when naming, so 20:00 at +8 hours becomes the 120000 suffix.
        var stamp = new DateTimeOffset(2024, 1, 1, 20, 0, 0, TimeSpan.FromHours(8));
        var baseName = path + ".corrupt-20240101T120000";
        // A folder of the same name blocks the move just like a file.
        Directory.CreateDirectory(baseName + "-1");
        var moved = new List<string>();
        // Three quarantines share one stamp. The first takes the plain name, -1 is blocked by the
        // folder, so the next two take -2 and -3.
        for (var i = 0; i < 3; i++)
        {
            File.WriteAllText(path, "damaged " + i);
            moved.Add(AtomicJsonFile.Quarantine(path, stamp));
        }

        Assert.Equal([baseName, baseName + "-2", baseName + "-3"], moved);
        Assert.Equal("damaged 2", File.ReadAllText(moved[2]));
    }

    [Fact]
    public void Load_NewerFileMakesSessionWriteProtectedAndLeavesTheFileUntouched()
    {
        var store = CreateStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        // Version 3 is above the store's 2, so the file must be neither used nor overwritten.
        const string newer = """{"formatVersion": 3, "mode": "future"}""";
        File.WriteAllText(store.FilePath, newer);

        var result = store.Load();

        Assert.Equal(JsonDocumentLoadStatus.WriteProtected, result.Status);
        Assert.Equal(3, result.FileFormatVersion);
        // The document handed back is the default, not the newer file's content.
        Assert.Equal("ask", result.Document!.Mode);
        Assert.True(store.IsWriteProtected);
        Assert.False(store.Save(result.Document));
        Assert.Equal(newer, File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void Save_RechecksTheDiskFile()
    {
        var store = CreateStore();
        // The first save creates a valid version-2 file for the later checks to start from.
        Assert.True(store.Save(store.Load().Document!));

        // A damaged file on disk is moved aside before being replaced.
        File.WriteAllText(store.FilePath, "{ damaged");
        Assert.True(store.Save(new Settings { Mode = "allow" }));
        var quarantined = Assert.Single(Directory.EnumerateFiles(Path.GetDirectoryName(store.FilePath)!, "*.corrupt-*"));
        Assert.Equal("{ damaged", File.ReadAllText(quarantined));

        // A newer writer that replaced the file after Load wins; this session becomes read-only.
        File.WriteAllText(store.FilePath, """{"formatVersion": 9}""");
        // Save sees version 9 on disk, returns false and leaves the file unchanged.
        Assert.False(store.Save(new Settings()));
        Assert.True(store.IsWriteProtected);
        Assert.Equal("""{"formatVersion": 9}""", File.ReadAllText(store.FilePath));
    }
}
