/*
 * Runs an async handler over submitted values on one background worker, keeping at most one
 * waiting item: a new enqueue replaces the pending item and cancels the one it displaced, and a
 * value equal to the last successfully handled one completes without running the handler. Core
 * holds the shared state behind one lock. A semaphore, released at most once per unconsumed
 * signal, wakes the worker to take the pending item, attach a cancellation source and call the
 * handler. A pending item may also arm a deadline that cancels the running item, which background
 * timer tasks enforce only after re-checking Core.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Qualarix.Framework.Threading;

/// <summary>
/// 截流队列，核心策略：
/// 1. 单消费者，同一时刻只有一个 item（pending）处于“等待区”。
/// 2. 后入队的 item 永远覆盖 pending 未处理的旧 item，被覆盖的旧 pending item 立即取消；
///    正在执行的工作项可按新 item 指定的等待时间或其自身的策略在一段时间后被取消。
/// 3. 若待执行 item 与上一个成功处理的 item 根据比较器判定相等，则跳过处理并直接完成。
/// <example>
/// 简单示例：
/// <code>
/// var queue = new LatestWinsDeduplicatingWorkQueue&lt;int&gt;(
///     async (number, cancellationToken) =&gt;
///     {
///         await SaveAsync(number, cancellationToken);
///     });
///
/// var workItem = queue.Enqueue(1);
///
/// await workItem.Completion;
/// </code>
/// </example>
/// 让当前工作项让路
/// <example>
/// <code>
/// queue.Enqueue(1);
/// queue.Enqueue(2, supersedeCurrentAfter: TimeSpan.FromMilliseconds(100));
/// </code>
/// </example>
/// </summary>
public sealed class LatestWinsDeduplicatingWorkQueue<T>
{
    private readonly Core _core;

    private readonly Task _worker;

    /// <param name="onNextAsync">处理工作项的异步回调。</param>
    /// <param name="comparer">判断相邻 item 是否应被去重的比较器。</param>
    public LatestWinsDeduplicatingWorkQueue(
        Func<T, CancellationToken, Task> onNextAsync,
        IEqualityComparer<T>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(onNextAsync);

        _core = new Core(onNextAsync, comparer ?? EqualityComparer<T>.Default);

        // Copied to a local so the lambda captures only Core, not this; otherwise the running
        // worker would keep the queue reachable and the finalizer could never run.
        var core = _core;
        _worker = Task.Run(() => WorkerLoopAsync(core));
    }

    public LatestWinsWorkItem<T> Enqueue(
        T item,
        TimeSpan? supersedeCurrentAfter = null,
        LatestWinsSupersessionPolicy? whenThisItemIsSuperseded = null)
    {
        // Zero is accepted and makes the deadline immediate, so the timer task cancels the running
        // item on its first check if a pending item still supersedes it.
        if (supersedeCurrentAfter is { } s && s < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(supersedeCurrentAfter),
                supersedeCurrentAfter,
                "等待当前工作项让路的时间不能为负数。");

        var workItem =
            new LatestWinsWorkItem<T>(item, supersedeCurrentAfter, whenThisItemIsSuperseded);

        // TryEnqueue refuses only once stop has been requested; the caller then gets an item whose
        // Completion is already canceled instead of an exception.
        if (!TryEnqueue(workItem))
            workItem.SetCanceled();
        return workItem;
    }

    /// <summary>
    /// 取消当前正在执行的工作项，pending 项按策略继续。
    /// </summary>
    public void CancelCurrent()
    {
        // Read under the lock, canceled outside it: Cancel runs registered callbacks
        // synchronously, so they never run while the gate is held.
        var current = _core.GetCurrentRunCancellationTokenSource();
        if (current is null) return;

        try
        {
            current.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 取消请求可能和当前工作项自行 detach/dispose 并发发生。
        }
    }

    /// <summary>
    /// 取消 pending 工作项和当前工作项。
    /// </summary>
    public void CancelAll()
    {
        // Pending goes first; canceling the current run first could let the worker take the
        // pending item and start it before it is removed.
        CancelPending();
        CancelCurrent();
    }

    /// <summary>
    /// 停止工作线程。
    /// </summary>
    public Task StopAsync()
    {
        // The returned task ends when the loop exits, which happens only after the running handler
        // returns, because stop is checked between wake-ups.
        RequestStopAndCancelWork();
        return _worker;
    }

    /// <summary>
    /// 仅取消 pending 工作项。当前工作项继续执行。
    /// </summary>
    public void CancelPending()
    {
        var pending = _core.CancelPending();
        pending?.SetCanceled();
    }

    ~LatestWinsDeduplicatingWorkQueue()
    {
        try
        {
            // This works because the worker closure holds Core rather than this, so an abandoned
            // queue still gets its worker stopped.
            RequestStopAndCancelWork();
        }
        catch
        {
            // 终结器里不应抛异常。
        }
    }

    private bool TryEnqueue(LatestWinsWorkItem<T> workItem)
    {
        if (!_core.TryReplacePending(workItem, out var superseded, out var cancellationSchedule))
            return false;

        superseded?.SetCanceled();
        ScheduleCurrentRunCancellation(_core, cancellationSchedule);
        return true;
    }

    private void RequestStopAndCancelWork()
    {
        // RequestStop hands back the pending item only on the first call, so repeated stops from
        // StopAsync and the finalizer cancel it once, while CancelCurrent runs each time.
        _core.RequestStop()?.SetCanceled();
        CancelCurrent();
    }

    private static void ScheduleCurrentRunCancellation(
        Core core,
        CurrentRunCancellationSchedule? schedule)
    {
        if (schedule is not { } scheduledCancellation) return;

        _ = Task.Run(async () =>
        {
            var currentSchedule = (CurrentRunCancellationSchedule?)scheduledCancellation;
            // Loops because the check can report time still left, for example if Task.Delay wakes
            // slightly early; it then waits again for the same deadline. A null result means the
            // run was canceled or the schedule went stale.
            while (currentSchedule is { } schedule)
            {
                var remaining = GetRemainingStopwatchTime(schedule.DeadlineTimestamp);
                if (remaining > TimeSpan.Zero)
                    await Task.Delay(remaining).ConfigureAwait(false);

                currentSchedule = core.TryCancelCurrentIfStillSuperseded(schedule);
            }
        });
    }

    private static long AddStopwatchTime(long timestamp, TimeSpan duration)
    {
        // Rounds up so the deadline is never early; with a frequency of 10,000,000 per second, 100
        // ms becomes 1,000,000 ticks.
        var ticks = Math.Ceiling(duration.TotalSeconds * Stopwatch.Frequency);
        // Saturates instead of overflowing, so a delay such as TimeSpan.MaxValue yields the
        // largest timestamp.
        if (ticks >= long.MaxValue - timestamp) return long.MaxValue;
        return timestamp + (long)ticks;
    }

    private static TimeSpan GetRemainingStopwatchTime(long deadlineTimestamp)
    {
        var remainingTicks = deadlineTimestamp - Stopwatch.GetTimestamp();
        if (remainingTicks <= 0) return TimeSpan.Zero;
        return TimeSpan.FromSeconds((double)remainingTicks / Stopwatch.Frequency);
    }

    private static async Task WorkerLoopAsync(Core core)
    {
        try
        {
            await ProcessWorkItemsAsync(core).ConfigureAwait(false);
        }
        finally
        {
            core.DisposeSignal();
        }
    }

    /// <summary>
    /// 核心调度环：等待信号 → 取出 pending → 去重 → 执行。
    ///
    /// 正确性依赖关系：
    /// 1. <see cref="Core.TryReplacePending"/> releases the signal once when no signal is outstanding.
    /// 2. The worker takes at most one pending item per signal wait.
    /// 3. A signal can also wake the worker for a stop request; that is handled without taking pending in that wake-up.
    /// 4. A newer enqueue may arrive after a signal and replace the pending item before the worker takes it.
    /// </summary>
    private static async Task ProcessWorkItemsAsync(Core core)
    {
        var hasLastSuccessful = false;
        T lastSuccessful = default!;

        while (true)
        {
            await core.Signal.WaitAsync().ConfigureAwait(false);

            // A wake-up can find nothing to take, because CancelPending removed the item after its
            // signal or RequestStop cleared it; only the stop case ends the loop.
            if (!core.TryTakePending(out var workItem))
            {
                if (core.IsStopRequested)
                    break;
                continue;
            }

            if (workItem is null) continue;

            CancellationTokenSource? cts = null;
            try
            {
                // Compares only with the last value whose handler completed; the first item always
                // runs, and an equal value completes without running.
                if (!hasLastSuccessful
                    || !core.Comparer.Equals(workItem.Data, lastSuccessful))
                {
                    cts = new CancellationTokenSource();
                    // Attaching publishes the source for CancelCurrent and may arm a deadline from
                    // an item that became pending while no run was attached.
                    ScheduleCurrentRunCancellation(core, core.AttachCurrentRunCancellationTokenSource(workItem, cts));
                    // A stop that arrived after the take but before the attach found no current
                    // source to cancel, so the run is canceled here instead.
                    if (core.IsStopRequested)
                        await cts.CancelAsync().ConfigureAwait(false);

                    await core.Handler(workItem.Data, cts.Token).ConfigureAwait(false);
                    // Canceled or faulted runs leave the last value unchanged, so an equal item
                    // enqueued later runs again.
                    lastSuccessful = workItem.Data;
                    hasLastSuccessful = true;
                }

                workItem.SetCompleted();
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation from this queue's source or any other token ends the item as
                // canceled, carrying the token from the exception; other exceptions fault only
                // this item and the loop continues.
                workItem.SetCanceled(oce.CancellationToken);
            }
            catch (Exception ex)
            {
                workItem.SetFaulted(ex);
            }
            finally
            {
                if (cts is not null)
                {
                    // Detaching before disposal hides this source from later cancel requests and
                    // timers; callers that already read it catch ObjectDisposedException.
                    core.DetachCurrentRunCancellationTokenSource(cts);
                    cts.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Pairs a deadline with the run's source so a timer can tell whether the run and deadline it
    /// was armed for are still current.
    /// </summary>
    private readonly record struct CurrentRunCancellationSchedule(
        CancellationTokenSource CancellationTokenSource,
        long DeadlineTimestamp);

    /// <summary>
    /// Records whether the armed deadline came from a pending item's own wait or from the running
    /// item's policy; a new deadline from the same origin may only move it earlier.
    /// </summary>
    private enum CurrentRunCancellationDeadlineOrigin
    {
        CurrentWorkItemPolicy,
        PendingOverride
    }

    private sealed class Core
    {
        private readonly Lock _gate = new();
        private CancellationTokenSource? _currentRunCts;
        private CurrentRunCancellationDeadlineOrigin? _currentRunSupersessionDeadlineOrigin;
        private long? _currentRunSupersessionDeadlineTimestamp;
        private LatestWinsWorkItem<T>? _currentRunWorkItem;
        private LatestWinsWorkItem<T>? _pending;
        private int _signalDisposed;
        /// <summary>
        /// Set while a semaphore release has not yet been consumed by TryTakePending, so a burst of
        /// enqueues wakes the worker once rather than once per call.
        /// </summary>
        private bool _signalOutstanding;
        private int _stopRequested;

        public readonly SemaphoreSlim Signal = new(0, int.MaxValue);

        /// <summary>
        /// 去重比较器。
        /// </summary>
        public readonly IEqualityComparer<T> Comparer;
        public readonly Func<T, CancellationToken, Task> Handler;

        public Core(Func<T, CancellationToken, Task> handler,
            IEqualityComparer<T> comparer)
        {
            Handler = handler;
            Comparer = comparer;
        }

        public bool IsStopRequested => Volatile.Read(ref _stopRequested) != 0;

        public void DisposeSignal()
        {
            using var scope = _gate.EnterScope();
            if (Interlocked.Exchange(ref _signalDisposed, 1) == 0)
                Signal.Dispose();
        }

        /// <summary>
        /// 替换 pending item。被替换的旧 item 返回给调用方立即取消。
        /// 若 <see cref="_signalOutstanding"/> 尚未设置，则设置它并发出一次 signal。
        /// </summary>
        public bool TryReplacePending(
            LatestWinsWorkItem<T> next,
            out LatestWinsWorkItem<T>? supersededPending,
            out CurrentRunCancellationSchedule? cancellationSchedule)
        {
            using var scope = _gate.EnterScope();
            supersededPending = null;
            cancellationSchedule = null;
            if (_stopRequested != 0) return false;

            if (_pending is not null) supersededPending = _pending;
            _pending = next;

            // 新 pending 覆盖旧 pending。
            cancellationSchedule = UpdateCurrentRunSupersessionDeadline(next);

            if (!_signalOutstanding)
            {
                _signalOutstanding = true;
                Signal.Release();
            }

            return true;
        }

        public CancellationTokenSource? GetCurrentRunCancellationTokenSource()
        {
            using var scope = _gate.EnterScope();
            return _currentRunCts;
        }

        public CurrentRunCancellationSchedule? AttachCurrentRunCancellationTokenSource(
            LatestWinsWorkItem<T> workItem,
            CancellationTokenSource cancellationTokenSource)
        {
            using var scope = _gate.EnterScope();
            // The item is recorded before the deadline is recomputed, so its own policy applies
            // when a pending item supersedes it.
            _currentRunWorkItem = workItem;
            _currentRunCts = cancellationTokenSource;
            ClearCurrentRunSupersessionDeadline();

            return UpdateCurrentRunSupersessionDeadline(_pending);
        }

        public void DetachCurrentRunCancellationTokenSource(CancellationTokenSource cancellationTokenSource)
        {
            using var scope = _gate.EnterScope();
            if (!ReferenceEquals(_currentRunCts, cancellationTokenSource))
                return;

            _currentRunWorkItem = null;
            _currentRunCts = null;
            ClearCurrentRunSupersessionDeadline();
        }

        public CurrentRunCancellationSchedule? TryCancelCurrentIfStillSuperseded(
            CurrentRunCancellationSchedule schedule)
        {
            CancellationTokenSource? cancellationTokenSource = null;

            using (_gate.EnterScope())
            {
                // Gives up when the run has ended or changed, the pending item was taken or
                // canceled, or a later enqueue replaced or cleared the deadline.
                if (!ReferenceEquals(_currentRunCts, schedule.CancellationTokenSource)
                    || _pending is null
                    || _currentRunSupersessionDeadlineTimestamp != schedule.DeadlineTimestamp)
                    return null;

                if (GetRemainingStopwatchTime(schedule.DeadlineTimestamp) > TimeSpan.Zero) return schedule;

                cancellationTokenSource = _currentRunCts;
                ClearCurrentRunSupersessionDeadline();
            }

            try
            {
                cancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // 当前工作项自行 detach/dispose 后不再需要取消。
            }

            return null;
        }

        private CurrentRunCancellationSchedule? UpdateCurrentRunSupersessionDeadline(
            LatestWinsWorkItem<T>? supersedingWorkItem)
        {
            // The pending item's own wait wins; otherwise the running item's policy supplies the
            // delay, and with neither there is no deadline.
            var supersedeCurrentAfter = supersedingWorkItem?.SupersedeCurrentAfter
                ?? (_currentRunWorkItem?.WhenThisItemIsSuperseded is { } policy
                    ? policy.CancellationDelay
                    : null);

            // No run, no pending item or no delay clears any armed deadline, which also makes
            // earlier timers stale.
            if (_currentRunCts is null || supersedingWorkItem is null || supersedeCurrentAfter is not { } delay)
            {
                ClearCurrentRunSupersessionDeadline();
                return null;
            }

            var origin = supersedingWorkItem.SupersedeCurrentAfter is null
                ? CurrentRunCancellationDeadlineOrigin.CurrentWorkItemPolicy
                : CurrentRunCancellationDeadlineOrigin.PendingOverride;
            var deadlineTimestamp = AddStopwatchTime(Stopwatch.GetTimestamp(), delay);

            // Same-origin deadlines only move earlier: with 100 ms requested at t=0 and again at
            // t=50, the new 150 ms deadline is dropped and the first timer still fires at 100 ms.
            // A different origin always replaces it.
            if (_currentRunSupersessionDeadlineTimestamp is { } existingDeadlineTimestamp
                && _currentRunSupersessionDeadlineOrigin == origin
                && existingDeadlineTimestamp <= deadlineTimestamp)
                return null;

            _currentRunSupersessionDeadlineTimestamp = deadlineTimestamp;
            _currentRunSupersessionDeadlineOrigin = origin;
            return new CurrentRunCancellationSchedule(_currentRunCts, deadlineTimestamp);
        }

        private void ClearCurrentRunSupersessionDeadline()
        {
            _currentRunSupersessionDeadlineTimestamp = null;
            _currentRunSupersessionDeadlineOrigin = null;
        }

        /// <summary>
        /// 取出当前 pending item 并清除 signal 标记。
        ///
        /// 返回 true 不保证 <see cref="IsStopRequested"/> 是 false。
        /// </summary>
        public bool TryTakePending(out LatestWinsWorkItem<T>? workItem)
        {
            // The flag is cleared in the same locked step as the take, so any enqueue after this
            // point releases a fresh signal.
            using var scope = _gate.EnterScope();

            // 先清除 outstanding flag，再取 pending。
            _signalOutstanding = false;

            workItem = _pending;
            _pending = null;
            return workItem is not null;
        }

        public LatestWinsWorkItem<T>? CancelPending()
        {
            using var scope = _gate.EnterScope();
            var pending = _pending;
            _pending = null;
            // With nothing pending the running item is no longer superseded, so its armed deadline
            // is dropped and its timer goes stale.
            ClearCurrentRunSupersessionDeadline();
            return pending;
        }

        /// <summary>
        /// 请求停止队列（只生效一次），清空 pending 并唤醒工作线程。
        /// 返回被移出的 pending item，由调用方取消；已请求过停止时返回 null。
        /// </summary>
        public LatestWinsWorkItem<T>? RequestStop()
        {
            using var scope = _gate.EnterScope();
            if (_stopRequested != 0) return null;

            _stopRequested = 1;
            var pending = _pending;
            _pending = null;
            ClearCurrentRunSupersessionDeadline();
            // The release wakes an idle worker so it sees the stop and exits; an outstanding
            // signal already guarantees that wake-up.
            if (!_signalOutstanding)
            {
                _signalOutstanding = true;
                Signal.Release();
            }

            return pending;
        }
    }
}
