/*
 * Tests three framework pieces with xUnit: batched change notifications on an observable
 * collection, file revisions used as cache-key inputs, and the pixel and tick choices of the
 * timeline scale calculator. The file tests write into a temporary folder that belongs to the test
 * class instance.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Qualarix.Framework;
using Qualarix.Framework.Caching;

namespace Qualarix.Tests.Framework;

public sealed class FrameworkMiscTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets a fresh temporary folder,
    /// and Dispose removes the folder with everything written inside it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("qualarix-framework-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void DeferredNotifications_BecomeOneResetWhenTheOutermostScopeEnds()
    {
        var collection = new BatchObservableCollection<int>();
        var actions = new List<NotifyCollectionChangedAction>();
        var properties = new List<string?>();
        collection.CollectionChanged += (_, e) => actions.Add(e.Action);
        ((INotifyPropertyChanged)collection).PropertyChanged += (_, e) => properties.Add(e.PropertyName);

        // The outer scope is opened through the interface and the inner one through the class
        // method, which shows that both routes nest into one deferral.
        var outer = ((IDeferCollectionNotifications)collection).DeferNotifications();
        using (collection.DeferNotifications())
        {
            collection.Add(1);
            collection.Add(2);
        }
        // This assignment comes after the inner scope has closed but while the outer one is still
        // open, so it must stay silent too.
        collection[0] = 5;
        Assert.Empty(actions);
        outer.Dispose();
        // A second Dispose of the same scope must change nothing; the assertions below still see
        // exactly one Reset.
        outer.Dispose();

        Assert.Equal([NotifyCollectionChangedAction.Reset], actions);
        Assert.Equal(["Count", "Item[]"], properties);
        // Once every scope has ended, edits report ordinary Add actions again.
        collection.Add(3);
        Assert.Equal(NotifyCollectionChangedAction.Add, actions[^1]);
    }

    [Fact]
    public void FileRevision_RecordsLengthAndTime_AndMissingFilesAsAbsent()
    {
        var path = Path.Combine(_folder, "cache.bin");
        File.WriteAllBytes(path, new byte[42]);

        var revision = CacheKeyFileRevision.CaptureFromWindowsFilePath(path);
        Assert.True(revision.Exists);
        Assert.Equal(42, revision.LengthBytes);
        Assert.Equal(File.GetLastWriteTimeUtc(path).Ticks, revision.LastWriteTimeUtcDotNetDateTimeTicks);
        // Passing the captured comparison key back with the same resolved path must give an equal
        // revision.
        Assert.Equal(revision, CacheKeyFileRevision.CaptureFromResolvedWindowsFilePath(path, revision.WindowsPathComparisonKey));

        var missing = CacheKeyFileRevision.CaptureFromWindowsFilePath(Path.Combine(_folder, "gone", "x.bin"));
        Assert.Equal((false, 0L, 0L), (missing.Exists, missing.LengthBytes, missing.LastWriteTimeUtcDotNetDateTimeTicks));
        // A revision of a missing file does not match the real file at path, so nothing is deleted
        // and the call returns false.
        Assert.False(missing.TryDeleteWindowsFileIfRevisionMatches(path));
    }

    [Fact]
    public void FileRevision_RefusesAmbiguousOrNonCanonicalPaths()
    {
        var path = Path.Combine(_folder, "cache.bin");
        File.WriteAllText(path, "x");
        var key = CacheKeyFileRevision.CaptureFromWindowsFilePath(path).WindowsPathComparisonKey;

        Assert.Throws<ArgumentException>(() => CacheKeyFileRevision.CaptureFromWindowsFilePath("relative.bin"));
        Assert.Throws<ArgumentException>(() => CacheKeyFileRevision.CaptureFromWindowsFilePath(_folder + Path.DirectorySeparatorChar));
        var roundabout = Path.Combine(_folder, "..", Path.GetFileName(_folder), "cache.bin");
        // The capturing overload resolves the ".." segment, so the roundabout path gets the same
        // comparison key as the direct path.
        Assert.Equal(key, CacheKeyFileRevision.CaptureFromWindowsFilePath(roundabout).WindowsPathComparisonKey);
        // The resolved overload refuses such a path, and it also refuses a key that does not
        // belong to the path.
        Assert.Throws<ArgumentException>(() => CacheKeyFileRevision.CaptureFromResolvedWindowsFilePath(roundabout, key));
        Assert.Throws<ArgumentException>(() => CacheKeyFileRevision.CaptureFromResolvedWindowsFilePath(path, key + "x"));
    }

    /// <summary>
    /// Results are compared to six decimal places. For ten seconds the fitted rate would be 1200 ×
    /// 3 / 10 = 360 px/s, which the baseline brings down to 32. A zero duration gives 0, and a
    /// billion seconds gives a tiny rate that is raised to 0.05.
    /// </summary>
    [Theory]
    [InlineData(600, 1200, 2, 12)]      // 1200 px x 3 screens / 600 s = 6 px/s, zoomed twice
    [InlineData(10, 1200, 1, 32)]       // short timelines stop at the baseline
    [InlineData(600, double.NaN, 1, 6)] // a bad viewport counts as 1200 px
    [InlineData(0, 1200, 1, 0)]
    [InlineData(1e9, 1200, 1, 0.05)]    // clamped to the minimum
    public void PixelsPerSecond_FitsTheDurationIntoThePreferredScreens(double seconds, double width, double zoom, double expected) =>
        Assert.Equal(expected, TimelineScaleCalculator.CalculateAdaptivePixelsPerSecond(TimeSpan.FromSeconds(seconds), width, zoom), 6);

    [Fact]
    public void Ticks_PickTheFirstIntervalWideEnough_AndTheMostSubdivisionsThatFit()
    {
        // For an input of 12 the choice is a 10-second major interval split into 10 parts, so the
        // minor interval is 10 / 10 = 1 second.
        var ticks = TimelineScaleCalculator.CalculateAdaptiveTickConfiguration(12);
        Assert.Equal(new TimelineTickConfiguration(10, 10, 12), ticks);
        Assert.Equal(1, ticks.MinorIntervalSeconds);

        // With the two further arguments 50 and 12, the choice becomes a 5-second interval with 4
        // subdivisions.
        Assert.Equal(new TimelineTickConfiguration(5, 4, 12.5), TimelineScaleCalculator.CalculateAdaptiveTickConfiguration(10, 50, 12));
        Assert.Equal(new TimelineTickConfiguration(1, 1, 96), TimelineScaleCalculator.CalculateAdaptiveTickConfiguration(double.NaN));
        // A NaN input does not throw, and an extremely small input still gives a finite major
        // interval.
        Assert.Equal(43200, TimelineScaleCalculator.CalculateAdaptiveTickConfiguration(1e-6).MajorIntervalSeconds);
    }
}
