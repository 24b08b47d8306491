/*
 * Per-subscriber queue of published changes, drained with TryTake. Enqueue appends each update's
 * changes, or collapses the queue into one Reset when the update starts with a Reset or would push
 * past MaxPendingChanges. It returns true only for the first update since the last TryTake, so
 * onAvailable fires once per drain cycle.
 */
namespace Qualarix.Framework.LiveData;

public sealed class ListSubscription<T> : IDisposable
{
    public const int MaxPendingChanges = 4096;
    private readonly ListFeed<T> _feed;
    private readonly Action _onAvailable;
    private readonly Lock _gate = new();
    private List<ListChange<T>> _pending = [];
    private ListDemand _demand;
    private bool _disposed, _signaled;

    internal ListSubscription(ListFeed<T> feed, Action onAvailable, SparseList<T> initial)
    {
        _feed = feed; _onAvailable = onAvailable; Initial = initial;
    }
    public SparseList<T> Initial { get; }
    internal ListDemand Demand { get { using var _ = _gate.EnterScope(); return _demand; } }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            _pending = [];
        }
        // The feed is told outside this lock, after the queue has been emptied.
        _feed.Remove(this);
    }

    public bool TryTake(out IReadOnlyList<ListChange<T>> changes)
    {
        using var _ = _gate.EnterScope();
        // Signal before draining: a publisher may blindly queue one more batch;
        // the owner drains until TryTake returns false.
        _signaled = false;
        if (_pending.Count == 0) { changes = []; return false; }
        changes = _pending;
        _pending = [];
        return true;
    }

    public void Request(ListDemand demand)
    {
        using (_gate.EnterScope())
        {
            // An unchanged demand or a disposed subscription doesn't notify the feed.
            if (_disposed || _demand == demand) return;
            _demand = demand;
        }
        _feed.OnDemandChanged();
    }

    internal bool Enqueue(ListUpdate<T> update)
    {
        using var _ = _gate.EnterScope();
        if (_disposed || update.Changes.Count == 0) return false;
        // The Reset spans from the oldest undelivered list to the new snapshot; e.g. 4,000 pending
        // plus 200 new exceed 4,096 and collapse.
        if (update.Changes[0].Kind == ListChangeKind.Reset || _pending.Count + update.Changes.Count > MaxPendingChanges)
            _pending = [new ListChange<T>(ListChangeKind.Reset, 0, update.Snapshot.Count, 0,
                _pending.Count > 0 ? _pending[0].Before : update.Changes[0].Before, update.Snapshot)];
        else _pending.AddRange(update.Changes);
        if (_signaled) return false;
        _signaled = true;
        return true;
    }
    internal void Signal() => _onAvailable();
}
