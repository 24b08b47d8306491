/*
 * Tests the on-disk folder layout for one product: numbered stable generation folders, one preview
 * folder and a shared Logs folder under a root. Prepare creates the current generation's Data,
 * Settings and Cache folders and reports what else it found. On the preview channel, it wipes data
 * when the marker file's generation differs from the configured one. Folders that are symbolic
 * links are refused before anything is created through them.
 */
using Qualarix.Core.Identity;
using Qualarix.Persistence;

namespace Qualarix.Tests.Persistence;

public sealed class ProductDataLayoutTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Prepare_Stable_CreatesGenerationFoldersAndReportsOlderGenerationsAndPreview()
    {
        var root = _temp.Combine("root");
        Directory.CreateDirectory(Path.Combine(root, "v1"));
        Directory.CreateDirectory(Path.Combine(root, "v2"));
        Directory.CreateDirectory(Path.Combine(root, "v4"));
        Directory.CreateDirectory(Path.Combine(root, "preview"));
        // Stable generation 3 makes v3 current. v1 and v2 count as older, v4 is ignored, and
        // preview is reported but left in place.
        var layout = new ProductDataLayout("Qualarix.AppFirewall", ReleaseChannel.Stable, stableGeneration: 3, rootDirectory: root);

        var preparation = layout.Prepare();

        Assert.Equal(Path.Combine(root, "v3", "Data"), layout.DataDirectory);
        // Cache paths are split by cache name and cache version, so raising the version points at
        // a fresh folder.
        Assert.Equal(Path.Combine(root, "v3", "Cache", "icons", "v2"), layout.CacheDirectory("icons", 2));
        Assert.True(Directory.Exists(layout.DataDirectory));
        Assert.True(Directory.Exists(layout.SettingsDirectory));
        Assert.True(Directory.Exists(Path.Combine(root, "Logs")));
        Assert.False(preparation.PreviewDataReset);
        // Only generations below the current one count; v4 is newer and is not reported.
        Assert.Equal([Path.Combine(root, "v1"), Path.Combine(root, "v2")], preparation.OlderStableGenerations);
        Assert.True(preparation.PreviewDirectoryPresent);
        Assert.True(Directory.Exists(Path.Combine(root, "preview")));
    }

    [Fact]
    public void Prepare_Preview_ResetsDataOnlyWhenTheGenerationChanges()
    {
        var root = _temp.Combine("root");
        var first = new ProductDataLayout("Qualarix.AppFirewall", ReleaseChannel.Preview, previewDataGeneration: 1, rootDirectory: root);
        // The first Prepare on an empty root is not a reset, since there was nothing to discard;
        // it writes the marker.
        Assert.False(first.Prepare().PreviewDataReset);
        var kept = Path.Combine(first.DataDirectory, "intents.json");
        File.WriteAllText(kept, "{}");
        var log = Path.Combine(first.LogsDirectory, "app.log");
        File.WriteAllText(log, "line");

        // Preparing again with the same generation keeps existing data.
        Assert.False(first.Prepare().PreviewDataReset);
        Assert.True(File.Exists(kept));

        var next = new ProductDataLayout("Qualarix.AppFirewall", ReleaseChannel.Preview, previewDataGeneration: 2, rootDirectory: root);
        // Generation 2 against a marker of 1 clears Data and rewrites the marker as 2.
        var preparation = next.Prepare();

        Assert.True(preparation.PreviewDataReset);
        Assert.False(File.Exists(kept));
        Assert.True(Directory.Exists(next.DataDirectory));
        Assert.Equal("2", File.ReadAllText(Path.Combine(next.GenerationDirectory, ProductDataLayout.PreviewGenerationMarkerFileName)));
        // Logs live beside the generation folders and survive the reset.
        Assert.True(File.Exists(log));
    }

    [Fact]
    public void Prepare_Preview_ResetsAFolderWithoutMarkerUnlessItIsEmpty()
    {
        var root = _temp.Combine("root");
        // An empty preview folder without a marker is adopted without a reset.
        Directory.CreateDirectory(Path.Combine(root, "preview"));
        var layout = new ProductDataLayout("Qualarix.AppFirewall", ReleaseChannel.Preview, rootDirectory: root);
        Assert.False(layout.Prepare().PreviewDataReset);

        // Once data exists, a missing marker leaves the generation unknown, so the next Prepare
        // resets the folder.
        File.Delete(Path.Combine(layout.GenerationDirectory, ProductDataLayout.PreviewGenerationMarkerFileName));
        File.WriteAllText(Path.Combine(layout.DataDirectory, "old.json"), "{}");
        Assert.True(layout.Prepare().PreviewDataReset);
        Assert.Empty(Directory.EnumerateFiles(layout.DataDirectory));
    }

    [Fact]
    public void Prepare_RefusesLinkedRootOrGenerationFolder()
    {
        var target = _temp.Combine("elsewhere");
        Directory.CreateDirectory(target);
        var linkedRoot = _temp.Combine("linked-root");
        // A root that is itself a link is refused with IOException.
        Directory.CreateSymbolicLink(linkedRoot, target);
        var rootLayout = new ProductDataLayout("Qualarix.AppFirewall", ReleaseChannel.Stable, rootDirectory: linkedRoot);
        Assert.Throws<IOException>(() => rootLayout.Prepare());

        var root = _temp.Combine("root");
        Directory.CreateDirectory(root);
        // Here only the preview generation folder is a link, and the error message names that
        // folder.
        Directory.CreateSymbolicLink(Path.Combine(root, "preview"), target);
        var previewLayout = new ProductDataLayout("Qualarix.AppFirewall", ReleaseChannel.Preview, rootDirectory: root);
        var error = Assert.Throws<IOException>(() => previewLayout.Prepare());
        Assert.Contains(previewLayout.GenerationDirectory, error.Message);
        // Nothing was created through the link.
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
    }

    /// <summary>
    /// An identity must be the fixed prefix plus one PascalCase token. A missing prefix, an empty
    /// token, an extra dot or a lower-case start each throw.
    /// </summary>
    [Theory]
    [InlineData("AppFirewall")]
    [InlineData("Qualarix.")]
    [InlineData("Qualarix.App.Firewall")]
    [InlineData("Qualarix.appFirewall")]
    public void Constructor_RejectsIdentityThatIsNotQualarixType(string identity)
    {
        Assert.Throws<ArgumentException>(() => new ProductDataLayout(identity, ReleaseChannel.Stable, rootDirectory: _temp.Path));
    }
}
