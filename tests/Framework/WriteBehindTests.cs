/*
 * Checks a write-behind queue that hands batches of enqueued operations to an asynchronous sink.
 * The tests cover how ops queued while a write is running are grouped, how a failing sink affects
 * callers, and how flush and dispose force pending ops out. Each EnqueueAsync returns a task that
 * completes once its ops are written, so the tests await those tasks under Wait.Limit and fail
 * rather than hang.
 */
using Qualarix.Framework.LiveData;

namespace Qualarix.Tests.Framework;

public class WriteBehindTests
{
    /// <summary>
    /// Both delays are an hour, so the timer never writes during a test. Any write seen here comes
    /// from FlushAsync or DisposeAsync.
    /// </summary>
    private static readonly WriteBehindOptions<int> Held = new() { Delay = TimeSpan.FromHours(1), MaxDelay = TimeSpan.FromHours(1) };

    [Fact]
    public async Task OpsQueuedDuringAWrite_FormTheNextBatch_InWholeEnqueues()
    {
        var batches = new List<int[]>();
        var entered = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // The sink records each batch, signals that a write has started, then waits on release, so
        // later enqueues pile up behind the running write. Coalesce drops zeros before the sink
        // sees a batch, which is why [2, 0] arrives as [2].
        await using var writer = new WriteBehind<int>(async (ops, _) =>
        {
            lock (batches) batches.Add([.. ops]);
            entered.TrySetResult();
            await release.Task;
        }, new WriteBehindOptions<int> { MaxBatch = 3, Coalesce = ops => [.. ops.Where(op => op != 0)] });

        var first = writer.EnqueueAsync([1]);
        // Waiting for entered fixes [1] as a batch of its own before the next three enqueues
        // arrive.
        await entered.Task.WaitAsync(Wait.Limit);
        var second = writer.EnqueueAsync([2, 0]);
        var third = writer.EnqueueAsync([3, 4]);
        var fourth = writer.EnqueueAsync([5, 6, 7, 8]);
        release.SetResult();
        await Task.WhenAll(first, second, third, fourth).WaitAsync(Wait.Limit);

        // [2,0]+[3,4] would pass MaxBatch 3, so they go apart; an enqueue over MaxBatch goes whole.
        Assert.Equal([[1], [2], [3, 4], [5, 6, 7, 8]], batches);
    }

    [Fact]
    public async Task SinkFailure_FaultsOnlyItsBatch_AndFlushDoesNotThrow()
    {
        var writer = new WriteBehind<int>((ops, _) => ops.Contains(13)
            ? Task.FromException(new IOException("bad")) : Task.CompletedTask, null);

        var bad = writer.EnqueueAsync([13]);
        // Only the task for the batch holding 13 faults; the writer keeps accepting and writing
        // later ops.
        await Assert.ThrowsAsync<IOException>(() => bad.WaitAsync(Wait.Limit));
        var good = writer.EnqueueAsync([1]);
        // FlushAsync completes normally even though an earlier batch faulted.
        await writer.FlushAsync().WaitAsync(Wait.Limit);
        Assert.True(good.IsCompletedSuccessfully);
        await writer.DisposeAsync();
    }

    [Fact]
    public async Task FlushAndDispose_WriteAtOnce_AndDisposeRefusesLaterOps()
    {
        var written = new List<int>();
        var writer = new WriteBehind<int>((ops, _) => { lock (written) written.AddRange(ops); return Task.CompletedTask; }, Held);

        var flushed = writer.EnqueueAsync([1]);
        await writer.FlushAsync().WaitAsync(Wait.Limit);
        Assert.True(flushed.IsCompletedSuccessfully);

        var drained = writer.EnqueueAsync([2]);
        await writer.DisposeAsync().AsTask().WaitAsync(Wait.Limit);
        Assert.True(drained.IsCompletedSuccessfully);
        Assert.Equal([1, 2], written);
        // After dispose, an enqueue returns an already cancelled task instead of throwing.
        Assert.True(writer.EnqueueAsync([3]).IsCanceled);
    }
}
