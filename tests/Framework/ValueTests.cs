/*
 * Tests change notification on ValueSource and the ValueStore with its drafts. The shared write
 * options hold saves for an hour, so nothing is persisted until FlushAsync. Edits therefore show
 * at once but are saved only on demand.
 */
using Qualarix.Framework.LiveData;

namespace Qualarix.Tests.Framework;

public class ValueTests
{
    private sealed record Settings(int Level);

    private static readonly WriteBehindOptions<Settings> Held = new() { Delay = TimeSpan.FromHours(1), MaxDelay = TimeSpan.FromHours(1) };

    [Fact]
    public void ValueSource_NotifiesOnlyRealChanges_UntilUnsubscribed()
    {
        // The case-insensitive comparer makes "A" equal to "a", so Set returns false and does not
        // notify.
        var source = new ValueSource<string>("a", StringComparer.OrdinalIgnoreCase);
        var calls = 0;
        var subscription = source.Subscribe(() => calls++);

        Assert.False(source.Set("A"));
        Assert.True(source.Set("b"));
        subscription.Dispose();
        // Disposing twice is allowed. After the first Dispose, setting "c" no longer reaches the
        // callback, which leaves one call.
        subscription.Dispose();
        source.Set("c");

        Assert.Equal(1, calls);
        Assert.Equal("c", source.Value);
    }

    [Fact]
    public async Task ValueStore_EditsShowAtOnce_AndSaveOnlyTheLastValue()
    {
        var saved = new List<int>();
        await using var store = new ValueStore<Settings>(new Settings(0),
            (value, _) => { lock (saved) saved.Add(value.Level); return Task.CompletedTask; }, Held);
        var changed = new TaskCompletionSource();
        using var subscription = store.Subscribe(() => { if (store.Value.Level == 3) changed.TrySetResult(); });

        store.Edit(s => s with { Level = 1 });
        store.Edit(s => s with { Level = s.Level + 1 });
        // Each edit sees the previous result, so the levels go 1, 2, 3.
        var last = store.Edit(s => s with { Level = s.Level + 1 });
        await changed.Task.WaitAsync(Wait.Limit);
        Assert.Empty(saved);

        await store.FlushAsync().WaitAsync(Wait.Limit);
        await last.Durable.WaitAsync(Wait.Limit);
        // Only the final value, 3, is saved at the flush; the earlier values are never written.
        Assert.Equal([3], saved);
    }

    [Fact]
    public async Task ValueStore_RefreshReplacesTheValue()
    {
        await using var store = new ValueStore<Settings>(new Settings(0));
        await store.RefreshAsync(_ => Task.FromResult(new Settings(7))).WaitAsync(Wait.Limit);
        Assert.Equal(7, store.Value.Level);
    }

    [Fact]
    public async Task ValueDraft_HoldsEditsApart_UntilCommitted()
    {
        var saved = new List<int>();
        await using var store = new ValueStore<Settings>(new Settings(1),
            (value, _) => { lock (saved) saved.Add(value.Level); return Task.CompletedTask; }, Held);
        using var draft = store.CreateDraft();
        await store.FlushAsync();
        Assert.Equal(1, draft.Value.Level);

        draft.Edit(s => s with { Level = 9 });
        await store.FlushAsync();
        Assert.Equal(9, draft.Value.Level);
        Assert.True(draft.HasChanges.Value);
        // The draft's edit stays out of the store until it is committed.
        Assert.Equal(1, store.Value.Level);

        var commit = draft.CommitAsync();
        // The commit's save waits behind the one-hour delay, so the flush sends it out, and 9 is
        // saved once.
        await store.FlushAsync().WaitAsync(Wait.Limit);
        await commit.WaitAsync(Wait.Limit);
        Assert.Equal(9, store.Value.Level);
        Assert.False(draft.HasChanges.Value);
        Assert.Equal([9], saved);
    }
}
