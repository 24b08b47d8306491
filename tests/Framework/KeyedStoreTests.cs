/*
 * Tests KeyedStore, KeyedView and drafts by their observable behavior. Each Edit returns an
 * Applied task, which completes when observers see the edit, and a Durable task, which completes
 * when its operations are persisted. The tests await one or the other before asserting. Persist
 * callbacks record batches or fail on demand. Reads are held open with TaskCompletionSource so
 * refreshes race with edits, and WhenIdleAsync is awaited before state is read.
 */
using Qualarix.Framework.LiveData;

namespace Qualarix.Tests.Framework;

public class KeyedStoreTests
{
    /// <summary>
    /// Without a callback the store gets no Persist delegate. Otherwise the cancellation token is
    /// dropped and only the operation list reaches the test.
    /// </summary>
    private static KeyedStore<string, Item, string> NewStore(Func<IReadOnlyList<string>, Task>? persist = null) =>
        new(item => item.Id, new KeyedStoreOptions<string, Item, string>
        {
            Persist = persist is null ? null : (ops, _) => persist(ops),
        });

    [Fact]
    public async Task Edit_IsPublishedToObservers_ThenPersistedAsOneBatch()
    {
        var batches = new List<IReadOnlyList<string>>();
        await using var store = NewStore(ops => { lock (batches) batches.Add(ops); return Task.CompletedTask; });
        await store.LoadAsync([new Item("a", 1, "A")]);
        var recorder = new KeyedRecorder<Item>();
        using var subscription = store.Subscribe(recorder);

        // The two trailing strings are this edit's operations, and they must reach Persist
        // together as one batch.
        var edit = store.Edit("a", item => item with { Name = "A2" }, "op1", "op2");
        await edit.Applied.WaitAsync(Wait.Limit);

        Assert.Equal("A2", store.Current.Items["a"].Name);
        // The test expects version 2 after the load and this single edit.
        Assert.Equal(2, store.Current.Version);
        // Subscribing delivers a reset holding the one loaded item, and the edit then delivers a
        // single change.
        Assert.Equal(["reset:1", "changed:1"], recorder.Events);
        Assert.Equal(("A", "A2"), (recorder.Changes[0].Old!.Name, recorder.Changes[0].New!.Name));
        await edit.Durable.WaitAsync(Wait.Limit);
        Assert.Equal(["op1", "op2"], Assert.Single(batches));
    }

    [Fact]
    public async Task FailedWrite_RollsBackOnlyThatEdit_AndReportsItsKeys()
    {
        await using var store = NewStore(ops => ops.Contains("bad")
            ? Task.FromException(new IOException("disk full")) : Task.CompletedTask);
        await store.LoadAsync([new Item("a", 1), new Item("b", 1)]);
        StoreEditFailedEventArgs<string>? failed = null;
        store.EditFailed += (_, e) => failed = e;

        // Awaiting Durable here settles the "ok" write first, so it cannot share a batch with the
        // failing write and is kept.
        await store.Edit("a", item => item with { Rank = 2 }, "ok").Durable.WaitAsync(Wait.Limit);
        var bad = store.Edit("b", item => item with { Rank = 9 }, "bad");

        // The failed write faults Durable with the persist exception, while Applied has already
        // completed.
        await Assert.ThrowsAsync<IOException>(() => bad.Durable.WaitAsync(Wait.Limit));
        await bad.Applied.WaitAsync(Wait.Limit);
        await store.WhenIdleAsync();
        Assert.Equal(2, store.Current.Items["a"].Rank);
        Assert.Equal(1, store.Current.Items["b"].Rank);
        // Only the failed edit's key, b, is reported. a keeps rank 2 and b returns to rank 1.
        Assert.Equal(["b"], failed!.Keys);
    }

    [Fact]
    public async Task Refresh_KeepsEditsPersistedAfterTheReadBegan()
    {
        await using var store = NewStore(_ => Task.CompletedTask);
        await store.LoadAsync([new Item("a", 1), new Item("b", 1)]);
        // Leaving this source incomplete keeps the full refresh's read in flight.
        var read = new TaskCompletionSource<IEnumerable<Item>>();
        var refresh = store.RefreshAsync(_ => read.Task);

        // Persisted while the read is in flight: the read cannot contain it.
        await store.Edit("a", item => item with { Rank = 5 }, "op").Durable.WaitAsync(Wait.Limit);
        // The stale read has a at rank 1 and no b. The store keeps the newer rank 5, drops b
        // because the full read lacks it, and adds c.
        read.SetResult([new Item("a", 1), new Item("c", 3)]);
        await refresh.WaitAsync(Wait.Limit);

        Assert.Equal(5, store.Current.Items["a"].Rank);
        Assert.False(store.Current.Items.ContainsKey("b"));
        Assert.Equal(3, store.Current.Items["c"].Rank);

        // A refresh of some keys treats the keys it did not read as deleted.
        await store.RefreshAsync(["a", "c"], _ => Task.FromResult<IEnumerable<Item>>([new Item("a", 7)]));
        Assert.Equal(7, Assert.Single(store.Current.Items).Value.Rank);
    }

    [Fact]
    public async Task FullRefresh_LandingAfterANewerRefreshOfSomeKeys_KeepsWhatThatOneRead()
    {
        await using var store = NewStore();
        await store.LoadAsync([new Item("a", 1), new Item("b", 1)]);
        var started = new TaskCompletionSource();
        var read = new TaskCompletionSource<IEnumerable<Item>>();
        // started is set once the read delegate runs, so the partial refresh below begins after
        // the full read has begun.
        var refresh = store.RefreshAsync(_ => { started.SetResult(); return read.Task; });
        await started.Task.WaitAsync(Wait.Limit);

        await store.RefreshAsync(["a"], _ => Task.FromResult<IEnumerable<Item>>([new Item("a", 7)]));
        read.SetResult([new Item("a", 1), new Item("b", 2)]);
        await refresh.WaitAsync(Wait.Limit);

        // a keeps 7 from the newer partial read, and b takes 2 from the full read.
        Assert.Equal((7, 2), (store.Current.Items["a"].Rank, store.Current.Items["b"].Rank));
    }

    [Fact]
    public async Task Edit_OfAnAbsentKey_OrOfOneARefreshDeletes_LeavesItAbsentAndCompletes()
    {
        // Writes wait for FlushAsync, so the refresh lands while the edit of "a" is pending.
        await using var store = new KeyedStore<string, Item, string>(item => item.Id, new KeyedStoreOptions<string, Item, string>
        {
            Persist = (_, _) => Task.CompletedTask,
            Write = new WriteBehindOptions<string> { Delay = TimeSpan.FromHours(1), MaxDelay = TimeSpan.FromHours(1) },
        });
        await store.LoadAsync([new Item("a", 1)]);

        // x was never loaded, and a is deleted by the refresh below before its write is flushed.
        var absent = store.Edit("x", item => item with { Rank = 2 }, "op");
        var deleted = store.Edit("a", item => item with { Rank = 3 }, "op");
        await Task.WhenAll(absent.Applied, deleted.Applied).WaitAsync(Wait.Limit);
        await store.RefreshAsync(_ => Task.FromResult<IEnumerable<Item>>([new Item("b", 1)])).WaitAsync(Wait.Limit);
        await store.FlushAsync().WaitAsync(Wait.Limit);

        // Both Durable tasks must complete without fault, even though neither edit leaves a
        // record.
        await Task.WhenAll(absent.Durable, deleted.Durable).WaitAsync(Wait.Limit);
        await store.WhenIdleAsync();
        Assert.Equal(["b"], store.Current.Items.Keys);
    }

    [Fact]
    public async Task ConfirmAsync_RemovesThenUpserts_WithoutWriting()
    {
        var writes = 0;
        await using var store = NewStore(_ => { Interlocked.Increment(ref writes); return Task.CompletedTask; });
        await store.LoadAsync([new Item("a", 1), new Item("b", 1)]);

        // Confirmation removes a and b, then upserts b at rank 4 and c, so b survives with its new
        // value. Nothing reaches Persist.
        await store.ConfirmAsync([new Item("b", 4), new Item("c", 1)], ["a", "b"]);

        // The keys are sorted before comparing, so the check does not depend on the order in which
        // Items lists them.
        Assert.Equal(["b", "c"], store.Current.Items.Keys.Order());
        Assert.Equal(4, store.Current.Items["b"].Rank);
        Assert.Equal(0, writes);
    }

    [Fact]
    public async Task View_KeepsFilteredItemsSortedThroughStoreChanges()
    {
        await using var store = NewStore();
        await store.LoadAsync([new Item("a", 3), new Item("b", 1), new Item("c", 2), new Item("d", -1)]);
        // The filter keeps ranks of 0 or more and drops d at -1. The comparer sorts by ascending
        // rank: b(1), c(2), a(3).
        await using var view = new KeyedView<string, Item>(store, item => item.Id,
            Comparer<Item>.Create((x, y) => x.Rank.CompareTo(y.Rank)), item => item.Rank >= 0);
        await store.WhenIdleAsync();
        await view.WhenIdleAsync();
        Assert.Equal("bca", Ids(view));

        await store.Edit("a", item => item with { Rank = 0 }).Applied.WaitAsync(Wait.Limit);
        await store.Edit("d", item => item with { Rank = 5 }).Applied.WaitAsync(Wait.Limit);
        // Returning null from the edit function deletes b.
        await store.Edit("b", _ => null).Applied.WaitAsync(Wait.Limit);
        await view.WhenIdleAsync();
        // Now a is 0, c is 2 and d is 5, and d passes the filter, which gives "acd" with c at
        // index 1.
        Assert.Equal("acd", Ids(view));
        Assert.Equal(1, view.IndexOf(store.Current.Items["c"]));

        view.SetFilter(item => item.Rank > 0);
        view.SetOrder(Comparer<Item>.Create((x, y) => y.Rank.CompareTo(x.Rank)));
        await view.WhenIdleAsync();
        // The stricter filter drops a at rank 0, and the descending order puts d(5) before c(2).
        Assert.Equal("dc", Ids(view));
    }

    [Fact]
    public async Task Draft_OverlaysStore_RebasesOnStoreChanges_AndCommits()
    {
        var batches = new List<IReadOnlyList<string>>();
        await using var store = NewStore(ops => { lock (batches) batches.Add(ops); return Task.CompletedTask; });
        await store.LoadAsync([new Item("a", 1, "A")]);
        using var draft = store.CreateDraft();
        var recorder = new KeyedRecorder<Item>();
        using var subscription = draft.Subscribe(recorder);

        draft.Edit("a", item => item with { Rank = 5 });
        await store.WhenIdleAsync();
        // The edit shows only in the draft; the store still holds rank 1.
        Assert.True(draft.HasChanges.Value);
        Assert.Equal(5, draft.Current.Items["a"].Rank);
        Assert.Equal(1, store.Current.Items["a"].Rank);

        // A store change under the draft is replayed with the draft's edit on top.
        await store.Edit("a", item => item with { Name = "A2" }).Applied.WaitAsync(Wait.Limit);
        await store.WhenIdleAsync();
        Assert.Equal(new Item("a", 5, "A2"), draft.Current.Items["a"]);
        // The first event is the reset delivered on subscribing.
        Assert.Equal("reset:1", recorder.Events[0]);

        // The factory supplies the commit's operations, which are persisted as a batch of their
        // own.
        await draft.CommitAsync(() => ["commit"]).WaitAsync(Wait.Limit);
        await store.WhenIdleAsync();
        Assert.Equal(new Item("a", 5, "A2"), store.Current.Items["a"]);
        // After the commit the store holds the draft's value, so the draft reports no changes.
        Assert.False(draft.HasChanges.Value);
        Assert.Contains(batches, batch => batch.SequenceEqual(["commit"]));
    }

    [Fact]
    public async Task Draft_DiscardAndCreateShowTheStoreValue()
    {
        await using var store = NewStore();
        await store.LoadAsync([new Item("a", 1)]);
        using var draft = store.CreateDraft();

        draft.Edit("a", item => item with { Rank = 5 });
        // An edit is written for an existing record, so an absent key stays absent.
        draft.Edit("n", item => item with { Rank = 2 });
        await store.WhenIdleAsync();
        // Only a, edited to rank 5, is in the draft; n was not created.
        Assert.Equal(new Item("a", 5), Assert.Single(draft.Current.Items).Value);

        // Discarding drops the draft's edits and shows the store value again.
        draft.Discard();
        await store.WhenIdleAsync();
        Assert.False(draft.HasChanges.Value);
        Assert.Equal(new Item("a", 1), Assert.Single(draft.Current.Items).Value);
    }

    [Fact]
    public async Task FlushAsync_WaitsForTheWriteBehindToPersist()
    {
        var written = new List<string>();
        await using var store = new KeyedStore<string, Item, string>(item => item.Id, new KeyedStoreOptions<string, Item, string>
        {
            Persist = (ops, _) => { lock (written) written.AddRange(ops); return Task.CompletedTask; },
            Write = new WriteBehindOptions<string> { Delay = TimeSpan.FromHours(1), MaxDelay = TimeSpan.FromHours(1) },
        });

        await store.LoadAsync([new Item("a", 1)]);
        var edit = store.Edit("a", item => item with { Rank = 2 }, "update");
        await edit.Applied.WaitAsync(Wait.Limit);
        // With both delays set to an hour, the write is still pending after the edit is applied.
        Assert.False(edit.Durable.IsCompleted);

        // FlushAsync pushes the pending operation to Persist without waiting out the delay.
        await store.FlushAsync().WaitAsync(Wait.Limit);
        Assert.Equal(["update"], written);
        await edit.Durable.WaitAsync(Wait.Limit);
    }

    /// <summary>
    /// Joins the ids in view order, for example "bca" for b, c, a.
    /// </summary>
    private static string Ids(KeyedView<string, Item> view) => string.Concat(view.Current.ToArray().Select(item => item.Id));
}
