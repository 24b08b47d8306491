/*
 * Tests two schedulers. One queue runs one item at a time, keeps only the newest pending item and
 * skips a repeat of the last success. The other admits waiters to slots by distance.
 * TaskCompletionSource gates fix the order of each step.
 */
using Qualarix.Framework.Threading;

namespace Qualarix.Tests.Framework;

public class WorkQueueTests
{
    [Fact]
    public async Task LatestWins_NewerPendingReplacesOlder_AndRepeatOfLastSuccessIsSkipped()
    {
        var handled = new List<int>();
        var entered = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var queue = new LatestWinsDeduplicatingWorkQueue<int>(async (item, _) =>
        {
            lock (handled) handled.Add(item);
            // Item 1 holds the handler open, so 2 and 3 arrive while it runs.
            if (item == 1) { entered.SetResult(); await release.Task; }
        });

        var first = queue.Enqueue(1);
        await entered.Task.WaitAsync(Wait.Limit);
        var replaced = queue.Enqueue(2);
        var latest = queue.Enqueue(3);
        // 3 replaced 2 while both were pending, so 2 is cancelled without running.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => replaced.Completion.WaitAsync(Wait.Limit));
        release.SetResult();
        await Task.WhenAll(first.Completion, latest.Completion).WaitAsync(Wait.Limit);
        // Enqueuing 3 again after it succeeded completes without calling the handler, so handled
        // stays [1, 3].
        await queue.Enqueue(3).Completion.WaitAsync(Wait.Limit);

        Assert.Equal([1, 3], handled);
        await queue.StopAsync().WaitAsync(Wait.Limit);
        // After StopAsync, new work comes back already cancelled.
        Assert.True(queue.Enqueue(4).Completion.IsCanceled);
    }

    [Fact]
    public async Task LatestWins_SupersedeAfter_CancelsTheRunningItem()
    {
        var entered = new TaskCompletionSource();
        var queue = new LatestWinsDeduplicatingWorkQueue<int>(async (item, token) =>
        {
            if (item != 1) return;
            entered.SetResult();
            await Task.Delay(Timeout.Infinite, token);
        });

        var running = queue.Enqueue(1);
        await entered.Task.WaitAsync(Wait.Limit);
        // A zero supersede time cancels the running item's token at once instead of waiting for
        // the item to finish.
        var next = queue.Enqueue(2, supersedeCurrentAfter: TimeSpan.Zero);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running.Completion.WaitAsync(Wait.Limit));
        await next.Completion.WaitAsync(Wait.Limit);
        await queue.StopAsync().WaitAsync(Wait.Limit);
    }

    [Fact]
    public async Task Admission_GrantsNearestFirst_FollowingDistanceUpdatesAndCancellation()
    {
        var free = 0;
        var retry = new TaskCompletionSource();
        // Grants a slot while free is positive. Otherwise it returns no slot and a task that
        // signals when to try again.
        var queue = new DistancePriorityAdmissionQueue<string>(() =>
            free > 0 ? new("slot" + free--, null!) : new(null, retry.Task));

        var far = queue.EnterAsync(1, 9, 0).AsTask();
        var near = queue.EnterAsync(2, 3, 0).AsTask();
        var tiedButFurtherAlong = queue.EnterAsync(3, 3, 5).AsTask();
        using var cancel = new CancellationTokenSource();
        var canceled = queue.EnterAsync(4, 0, 0, cancel.Token).AsTask();
        // An owner may wait only once at a time, so a second entry for owner 1 throws.
        Assert.Throws<InvalidOperationException>(() => { _ = queue.EnterAsync(1, 1, 0); });
        Assert.True(queue.UpdateDistance(1, 1));
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canceled.WaitAsync(Wait.Limit));

        var order = new List<long>();
        // Owner 4 was cancelled, so grants go to 1 (now at distance 1) and then to 3 before 2.
        // Both are at distance 3, and 3's larger third argument wins the tie.
        foreach (var (owner, task) in new[] { (1L, far), (3L, tiedButFurtherAlong), (2L, near) })
        {
            free = 1;
            // The retry source is swapped before it is signalled, so the next attempt that finds
            // no slot waits on a fresh task.
            var signal = retry;
            retry = new TaskCompletionSource();
            signal.SetResult();
            await task.WaitAsync(Wait.Limit);
            order.Add(owner);
        }
        Assert.Equal([1L, 3L, 2L], order);
        // Owner 1 was granted and no longer waits, so updating its distance fails.
        Assert.False(queue.UpdateDistance(1, 5));
    }

    [Fact]
    public async Task Admission_WithoutRetrySignal_FailsTheWaiter()
    {
        var queue = new DistancePriorityAdmissionQueue<string>(() => new(null, null!));
        // With neither a slot nor a retry signal there is nothing to wait on, so the waiter fails
        // with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnterAsync(1, 0, 0).AsTask().WaitAsync(Wait.Limit));
    }
}
