/*
 * Tests the live list sources and SparseList. A KeyedView subscription collects published list
 * changes until TryTake drains them. PagedListSource loads pages of a counted list on demand, and
 * StreamListSource pulls batches from an async stream up to the demand. SparseList returns a new
 * list from each edit and can hold unloaded holes. Background work is awaited with Wait.Until or
 * WhenIdleAsync before any assertion.
 */
using System.Runtime.CompilerServices;
using Qualarix.Framework.LiveData;

namespace Qualarix.Tests.Framework;

public class ListTests
{
    /// <summary>
    /// Returns start through start + length - 1, so each loaded item equals its own index.
    /// </summary>
    private static Task<IReadOnlyList<int>> Range(int start, int length) =>
        Task.FromResult<IReadOnlyList<int>>([.. Enumerable.Range(start, length)]);

    [Fact]
    public async Task Subscription_TakesPublishedChanges_AndAResetReplacesWhatIsPending()
    {
        await using var store = new KeyedStore<string, Item, string>(item => item.Id);
        await store.LoadAsync([new Item("a", 1), new Item("b", -1), new Item("c", -1)]);
        // Only a passes the rank filter at first, so Initial holds one item.
        await using var view = new KeyedView<string, Item>(store, item => item.Id, filter: item => item.Rank >= 0);
        await store.WhenIdleAsync();
        await view.WhenIdleAsync();
        var signals = 0;
        using var subscription = view.Subscribe(() => Interlocked.Increment(ref signals));
        Assert.Equal(1, subscription.Initial.Count);

        await store.Edit("b", item => item with { Rank = 1 }).Applied.WaitAsync(Wait.Limit);
        await view.WhenIdleAsync();
        Assert.True(subscription.TryTake(out var changes));
        // b now passes the filter and is inserted at index 1, after a. After on the last change is
        // the view's current list.
        Assert.Equal((ListChangeKind.Insert, 1), (Assert.Single(changes).Kind, changes[0].Index));
        Assert.Same(view.Current, changes[^1].After);
        // TryTake drains what it returns, so a second call finds nothing.
        Assert.False(subscription.TryTake(out _));

        // Not taken yet: the insert is pending when the filter change rebuilds the list.
        await store.Edit("c", item => item with { Rank = 1 }).Applied.WaitAsync(Wait.Limit);
        await view.WhenIdleAsync();
        view.SetFilter(item => item.Rank >= 0 && item.Id != "a");
        await view.WhenIdleAsync();
        Assert.True(subscription.TryTake(out changes));
        var reset = Assert.Single(changes);
        // The reset replaces the pending insert. Before is the list as last taken (a, b) and After
        // is the refiltered list (b, c).
        Assert.Equal((ListChangeKind.Reset, 2, 2), (reset.Kind, reset.Before.Count, reset.After.Count));
        // Three changes were published but only two signals arrived, so changes that pile up
        // untaken are not signalled one by one.
        Assert.Equal(2, Volatile.Read(ref signals));
    }

    [Fact]
    public async Task PagedList_LoadsDemandedPages_AndReportsReady()
    {
        var loads = new List<int>();
        // 250 items with pages of 100 and no prefetch, so starting loads only the page at 0 while
        // Count already reports all 250.
        await using var source = new PagedListSource<int>(_ => Task.FromResult(250),
            (start, length, _) => { lock (loads) loads.Add(start); return Range(start, length); },
            new PagedListOptions { PageSize = 100, PrefetchPages = 0 });
        using var subscription = source.Subscribe(() => { });

        source.Start();
        // Ready follows the published contents, so both are awaited.
        await Wait.Until(() => source.Current.LoadedCount == 100 && source.Status.Value.State == PagedListState.Ready);
        Assert.Equal(1L, source.Status.Value.Generation);
        Assert.Equal(250, source.Current.Count);
        Assert.Equal(99, source.Current[99]);

        // The demand 210 to 240 falls inside the page at 200, which holds items 200 to 249. Only
        // that page loads, and the page at 100 stays unloaded.
        subscription.Request(new ListDemand(210, 240));
        await Wait.Until(() => source.Current.IsLoaded(249));
        Assert.Equal(200, source.Current[200]);
        Assert.False(source.Current.IsLoaded(150));
        Assert.Equal([0, 200], loads);
    }

    [Fact]
    public async Task PagedList_DisposedWhileAPageLoads_StartsNoFurtherLoads()
    {
        var loads = 0;
        var source = new PagedListSource<int>(_ => Task.FromResult(10), async (s, l, token) =>
        {
            Interlocked.Increment(ref loads);
            // Each load waits until its token is cancelled, so the first page load never finishes.
            await Task.Delay(Timeout.Infinite, token);
            return [];
        });
        source.Start();
        await Wait.Until(() => Volatile.Read(ref loads) == 1);

        await source.DisposeAsync();
        // The pause gives any further load time to start before the count is checked.
        await Task.Delay(200);
        Assert.Equal(1, Volatile.Read(ref loads));
    }

    [Fact]
    public async Task PagedList_EmptyCount_IsReadyAndEmpty()
    {
        await using var source = new PagedListSource<int>(_ => Task.FromResult(0), (s, l, _) => Range(s, l));
        Exception? error = null;
        source.Error += (_, e) => error = e.Error;

        source.Start();
        await Wait.Until(() => source.Status.Value.State != PagedListState.Loading);
        await source.WhenIdleAsync();

        Assert.Null(error);
        Assert.Equal(PagedListState.Ready, source.Status.Value.State);
        Assert.Equal(0, source.Current.Count);
        source.Current.Validate();
    }

    [Fact]
    public async Task PagedList_NegativeCount_ReachesErrorThroughTheExecutor_AndRestartRecovers()
    {
        await using var source = new PagedListSource<int>(_ => Task.FromResult(-1), (s, l, _) => Range(s, l));
        var error = new TaskCompletionSource<Exception>();
        // TrySetResult ignores any later error instead of throwing.
        source.Error += (_, e) => error.TrySetResult(e.Error);

        source.Start();
        Assert.IsType<ArgumentOutOfRangeException>(await error.Task.WaitAsync(Wait.Limit));
        // Restarting with only a new count function keeps the existing page loader, which yields
        // 0, 1, 2.
        source.Restart(_ => Task.FromResult(3));
        await Wait.Until(() => source.Status.Value.State == PagedListState.Ready && source.Current.IsFullyLoaded);
        Assert.Equal([0, 1, 2], source.Current.ToArray());
    }

    [Fact]
    public async Task PagedList_RestartKeepsTheOldListUntilTheNewPagesLoad_AndReportsFailures()
    {
        var gate = new TaskCompletionSource();
        await using var source = new PagedListSource<int>(_ => Task.FromResult(10), (s, l, _) => Range(s, l),
            new PagedListOptions { PageSize = 10 });
        source.Start();
        await Wait.Until(() => source.Current.LoadedCount == 10);

        // The new pages are gated and offset by 100, so they cannot be mistaken for the old items.
        source.Restart(_ => Task.FromResult(5), async (s, l, _) => { await gate.Task; return [.. Enumerable.Range(100 + s, l)]; });
        await Wait.Until(() => source.Status.Value.Generation == 2);
        // Generation 2 has begun, yet the old ten items stay shown until the new pages load.
        Assert.Equal(10, source.Current.Count);

        gate.SetResult();
        await Wait.Until(() => source.Status.Value is { State: PagedListState.Ready, Generation: 2 });
        Assert.Equal([100, 101, 102, 103, 104], source.Current.ToArray());

        source.Restart(_ => Task.FromException<int>(new IOException("gone")));
        await Wait.Until(() => source.Status.Value.State == PagedListState.Failed);
        Assert.IsType<IOException>(source.Status.Value.Error);
        // The failed restart leaves the previous five items in place.
        Assert.Equal(5, source.Current.Count);
    }

    [Fact]
    public async Task StreamList_PullsUpToDemand_ThenCompletes()
    {
        var pulled = 0;
        async IAsyncEnumerable<IReadOnlyList<int>> Open(int offset, [EnumeratorCancellation] CancellationToken token)
        {
            // Three batches, one of them empty. pulled counts each batch handed out, and offset
            // shifts every value.
            foreach (var batch in new int[][] { [1, 2, 3], [], [4, 5] })
            {
                await Task.Yield();
                Interlocked.Increment(ref pulled);
                yield return [.. batch.Select(value => value + offset)];
            }
        }
        await using var source = new StreamListSource<int>(token => Open(0, token), new StreamListOptions { InitialCount = 2, Prefetch = 0 });
        using var subscription = source.Subscribe(() => { });

        source.Start();
        await Wait.Until(() => source.Current.Count == 3);
        await Task.Delay(50);
        // The first batch of three meets InitialCount 2, and Prefetch 0 pulls nothing more, so
        // only one batch was taken and the state is still Loading.
        Assert.Equal(1, Volatile.Read(ref pulled));
        Assert.Equal(StreamListState.Loading, source.Status.Value.State);

        // A demand up to 6 pulls the rest, including the empty batch, until the stream ends and
        // the state becomes Complete.
        subscription.Request(new ListDemand(0, 6));
        await Wait.Until(() => source.Status.Value.State == StreamListState.Complete);
        await source.WhenIdleAsync();
        Assert.Equal([1, 2, 3, 4, 5], source.Current.ToArray());

        // A refresh keeps the shown items until the new stream has as many, then swaps them whole.
        source.Restart(token => Open(10, token));
        // A first item of 11 shows that the new stream's items have replaced the old ones.
        await Wait.Until(() => source.Current.Count > 0 && source.Current[0] == 11);
        await Wait.Until(() => source.Status.Value.State == StreamListState.Complete);
        await source.WhenIdleAsync();
        Assert.Equal([11, 12, 13, 14, 15], source.Current.ToArray());
    }

    [Fact]
    public void SparseList_MatchesAListThroughEdits_AndKeepsHolesUnloaded()
    {
        var expected = Enumerable.Range(0, 200).ToList();
        var list = SparseList<int>.Create(expected);
        // Traced: 200 items, less 50 leaves 150. The insert makes 151, and the move keeps 151. The
        // unload marks 30 positions from index 20 as holes, leaving 151 - 30 = 121 loaded. The
        // plain List below repeats the same edits for comparison.
        list = list.RemoveRange(10, 50).Insert(5, -1).Move(0, 100).Unload(20, 30);
        expected.RemoveRange(10, 50);
        expected.Insert(5, -1);
        var moved = expected[0];
        expected.RemoveAt(0);
        expected.Insert(100, moved);
        list.Validate();

        Assert.Equal(expected.Count, list.Count);
        Assert.Equal(expected.Count - 30, list.LoadedCount);
        Assert.False(list.IsLoaded(25));
        // Reading a hole throws instead of returning a default value.
        Assert.Throws<InvalidOperationException>(() => list[25]);
        Assert.Equal(expected[60], list[60]);

        // Refilling the holes from the expected list makes both sequences equal again.
        list = list.SetRange(20, expected.GetRange(20, 30));
        Assert.Equal(expected, list.ToArray());

        var unloaded = SparseList<int>.CreateUnloaded(0);
        unloaded.Validate();
        Assert.Equal(0, unloaded.Count);
        var sorted = SparseList<int>.Create([1, 3, 5]);
        // Searching for 3 returns index 1. 4 is absent and returns ~2, the complement of the index
        // where it would be inserted.
        Assert.Equal((1, ~2), (sorted.BinarySearch(3, (a, b) => a.CompareTo(b)), sorted.BinarySearch(4, (a, b) => a.CompareTo(b))));
    }
}
