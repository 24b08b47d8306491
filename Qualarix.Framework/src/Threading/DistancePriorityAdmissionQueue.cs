/*
 * Admits asynchronous waiters one at a time, ordered by smallest distance, then most completed
 * units, then arrival order, by calling the supplied acquire function under a single lock.
 * EnterAsync registers one waiter per owner and pushes a versioned node into a priority queue.
 * UpdateDistance pushes a fresh node with a bumped version rather than reordering, so older nodes
 * go stale and are skipped or discarded later. Every state change runs DispatchUnderLock, which
 * grants head waiters until acquisition yields no admission; the returned retry task is then
 * watched and dispatch reruns when it completes.
 */
namespace Qualarix.Framework.Threading;

public sealed partial class DistancePriorityAdmissionQueue<TAdmission>
    where TAdmission : class
{
    /// <summary>
    /// Distance changes smaller than this are ignored, so moving from 10.0 to 10.3 keeps the
    /// current queue position and adds no node.
    /// </summary>
    private const double DistanceUpdateTolerance = 0.5;
    private readonly Lock _gate = new();
    private readonly Func<DistancePriorityAdmissionAttempt<TAdmission>> _tryAcquire;
    /// <summary>
    /// Holds the live waiter for each owner from EnterAsync until it is granted, fails or is
    /// canceled.
    /// </summary>
    private readonly Dictionary<long, Waiter> _pendingByOwner = [];
    private long _nextSequence;
    /// <summary>
    /// Can hold several nodes per waiter; only a node whose version equals the waiter's current
    /// version is valid.
    /// </summary>
    private PriorityQueue<QueueNode, QueuePriority> _pending = new();
    /// <summary>
    /// Remembers the retry task already subscribed to, so the same task never gets a second
    /// continuation.
    /// </summary>
    private Task? _observedRetrySignal;

    public DistancePriorityAdmissionQueue(Func<DistancePriorityAdmissionAttempt<TAdmission>> tryAcquire)
    {
        ArgumentNullException.ThrowIfNull(tryAcquire);
        _tryAcquire = tryAcquire;
    }

    public ValueTask<TAdmission> EnterAsync(long ownerId, double distance, int completedUnits, CancellationToken cancellationToken = default)
    {
        // Checking before taking the lock means an already-canceled token never enqueues a waiter.
        cancellationToken.ThrowIfCancellationRequested();
        Waiter waiter;
        using (_gate.EnterScope())
        {
            if (_pendingByOwner.ContainsKey(ownerId))
                throw new InvalidOperationException($"Owner '{ownerId}' already has pending admission.");
            // The interlocked counter gives each waiter a unique, increasing sequence for FIFO
            // tie-breaks; negative completed units clamp to zero.
            waiter = new(ownerId, NormalizeDistance(distance), Math.Max(0, completedUnits), Interlocked.Increment(ref _nextSequence));
            _pendingByOwner.Add(ownerId, waiter);
            EnqueueCurrentVersionUnderLock(waiter);
            // Dispatching at once lets an available admission be granted before the caller starts
            // awaiting.
            DispatchUnderLock();
        }
        // The cancellation registration is made after the lock is released; an already-canceled
        // token runs the callback synchronously, which takes the lock itself.
        return new(WaitForAdmissionAsync(waiter, cancellationToken));
    }

    public bool UpdateDistance(long ownerId, double distance)
    {
        using (_gate.EnterScope())
        {
            if (!_pendingByOwner.TryGetValue(ownerId, out var waiter) || waiter.State != WaiterState.Pending)
                return false;
            var normalizedDistance = NormalizeDistance(distance);
            // Still reports true, because the waiter remains pending even though nothing was
            // re-enqueued.
            if (Math.Abs(waiter.Distance - normalizedDistance) < DistanceUpdateTolerance)
                return true;
            waiter.Distance = normalizedDistance;
            // The version bump makes the earlier node stale; the node enqueued next carries the
            // new version.
            waiter.Version++;
            EnqueueCurrentVersionUnderLock(waiter);
            CompactQueueIfNeededUnderLock();
            DispatchUnderLock();
            return true;
        }
    }

    private async Task<TAdmission> WaitForAdmissionAsync(Waiter waiter, CancellationToken cancellationToken)
    {
        // Disposing the registration when the await ends stops a later cancellation from touching
        // a finished waiter.
        using var cancellationRegistration = cancellationToken.Register(() => CancelPendingWaiter(waiter, cancellationToken));
        return await waiter.Completion.Task.ConfigureAwait(false);
    }

    private void CancelPendingWaiter(Waiter waiter, CancellationToken cancellationToken)
    {
        using (_gate.EnterScope())
        {
            // A waiter already granted, failed or canceled keeps its outcome, so cancellation is a
            // no-op.
            if (waiter.State != WaiterState.Pending)
                return;
            waiter.State = WaiterState.Canceled;
            if (_pendingByOwner.TryGetValue(waiter.OwnerId, out var currentWaiter) && ReferenceEquals(currentWaiter, waiter))
                _pendingByOwner.Remove(waiter.OwnerId);
            waiter.Completion.TrySetCanceled(cancellationToken);
            // The canceled node stays queued until peeking or compaction drops it; dispatch reruns
            // because this waiter may have been blocking the head.
            CompactQueueIfNeededUnderLock();
            DispatchUnderLock();
        }
    }

    private void DispatchUnderLock()
    {
        while (TryPeekValidUnderLock(out var waiter))
        {
            DistancePriorityAdmissionAttempt<TAdmission> attempt;
            try
            {
                attempt = _tryAcquire();
            }
            catch (Exception exception)
            {
                // A throwing acquire function fails only the head waiter; the loop then tries the
                // next one.
                DequeueCurrentUnderLock(waiter!);
                waiter!.State = WaiterState.Failed;
                _pendingByOwner.Remove(waiter.OwnerId);
                waiter.Completion.TrySetException(exception);
                continue;
            }

            if (attempt.Admission is null)
            {
                if (attempt.RetrySignal is null)
                {
                    DequeueCurrentUnderLock(waiter!);
                    waiter!.State = WaiterState.Failed;
                    _pendingByOwner.Remove(waiter.OwnerId);
                    waiter.Completion.TrySetException(new InvalidOperationException("未取得 admission 时，RetrySignal 不能为空。"));
                    continue;
                }

                ObserveRetrySignalUnderLock(attempt.RetrySignal);
                // The head waiter stays queued; dispatch resumes only through OnRetrySignal or
                // another state change.
                break;
            }

            DequeueCurrentUnderLock(waiter!);
            waiter!.State = WaiterState.Granted;
            _pendingByOwner.Remove(waiter.OwnerId);
            waiter.Completion.TrySetResult(attempt.Admission);
        }
    }

    private void ObserveRetrySignalUnderLock(Task retrySignal)
    {
        if (ReferenceEquals(_observedRetrySignal, retrySignal))
            return;
        _observedRetrySignal = retrySignal;
        // The continuation runs on the default scheduler whether the task succeeds, faults or is
        // canceled.
        retrySignal.ContinueWith(static (completedSignal, state) => ((DistancePriorityAdmissionQueue<TAdmission>)state!).OnRetrySignal(completedSignal), this, CancellationToken.None, TaskContinuationOptions.RunContinuationsAsynchronously, TaskScheduler.Default);
    }

    private void OnRetrySignal(Task completedSignal)
    {
        using (_gate.EnterScope())
        {
            // A signal superseded by a newer observed task is ignored.
            if (!ReferenceEquals(_observedRetrySignal, completedSignal))
                return;
            _observedRetrySignal = null;
            DispatchUnderLock();
        }
    }

    private bool TryPeekValidUnderLock(out Waiter? waiter)
    {
        while (_pending.TryPeek(out var node, out _))
        {
            // Stale versions and waiters that are no longer pending are popped here, so the peeked
            // head is always current.
            if (node.Waiter.State == WaiterState.Pending && node.Version == node.Waiter.Version)
            {
                waiter = node.Waiter;
                return true;
            }
            _ = _pending.Dequeue();
        }

        waiter = null;
        return false;
    }

    private void DequeueCurrentUnderLock(Waiter waiter)
    {
        // Called right after TryPeekValidUnderLock found this waiter at the head, so the first
        // popped node normally matches.
        while (_pending.TryDequeue(out var node, out _))
        {
            if (ReferenceEquals(node.Waiter, waiter) && node.Version == waiter.Version)
                return;
        }
        throw new InvalidOperationException("The current distance-priority admission waiter was not queued.");
    }

    private void EnqueueCurrentVersionUnderLock(Waiter waiter)
    {
        _pending.Enqueue(new(waiter, waiter.Version), new(waiter.Distance, -waiter.CompletedUnits, waiter.Sequence));
    }

    private void CompactQueueIfNeededUnderLock()
    {
        // With 10 owners, a rebuild happens only once the queue exceeds 72 nodes.
        if (_pending.Count <= _pendingByOwner.Count * 4 + 32)
            return;
        PriorityQueue<QueueNode, QueuePriority> compacted = new();
        foreach (var waiter in _pendingByOwner.Values)
        {
            if (waiter.State == WaiterState.Pending)
                compacted.Enqueue(new(waiter, waiter.Version), new(waiter.Distance, -waiter.CompletedUnits, waiter.Sequence));
        }
        _pending = compacted;
    }

    private static double NormalizeDistance(double distance)
    {
        // NaN and infinities sort last; negative distances become 0, e.g. -3 becomes 0.
        if (!double.IsFinite(distance))
            return double.MaxValue;
        return Math.Max(0d, distance);
    }

    private sealed partial class Waiter
    {
        public Waiter(long ownerId, double distance, int completedUnits, long sequence)
        {
            OwnerId = ownerId;
            Distance = distance;
            CompletedUnits = completedUnits;
            Sequence = sequence;
        }

        /// <summary>
        /// Continuations run asynchronously so awaiting code does not run inside the lock when a
        /// result is set.
        /// </summary>
        public TaskCompletionSource<TAdmission> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int CompletedUnits { get; }
        public double Distance { get; set; }
        public long OwnerId { get; }
        public long Sequence { get; }
        public WaiterState State { get; set; } = WaiterState.Pending;
        public long Version { get; set; }
    }

    private readonly record struct QueueNode(Waiter Waiter, long Version);
    private readonly record struct QueuePriority(double Distance, int NegativeCompletedUnits, long Sequence) : IComparable<QueuePriority>
    {
        public int CompareTo(QueuePriority other)
        {
            var distanceComparison = Distance.CompareTo(other.Distance);
            if (distanceComparison != 0)
                return distanceComparison;
            // Negated counts put more completed units first: 5 units is stored as -5 and sorts
            // ahead of 2 units at -2.
            var completedUnitsComparison = NegativeCompletedUnits.CompareTo(other.NegativeCompletedUnits);
            return completedUnitsComparison != 0 ? completedUnitsComparison : Sequence.CompareTo(other.Sequence);
        }
    }

    private enum WaiterState
    {
        Pending,
        Granted,
        Canceled,
        Failed
    }
}
