/*
 * Holds the latest published list and its subscriptions under one lock. Publish stores the new
 * snapshot and queues the update on each subscription inside the lock. It then calls onAvailable
 * outside the lock for those not already signaled. Demand is the union of the demands of all
 * subscriptions, and the optional callback runs when that union may have changed.
 */
namespace Qualarix.Framework.LiveData;

public sealed class ListFeed<T>
{
    private readonly Action? _demandChanged;
    private readonly Lock _gate = new();
    private readonly List<ListSubscription<T>> _subscriptions = [];
    private SparseList<T> _current = SparseList<T>.Empty;

    public ListFeed(Action? demandChanged = null) => _demandChanged = demandChanged;
    public SparseList<T> Current => Volatile.Read(ref _current);
    public ListDemand Demand
    {
        get
        {
            using var _ = _gate.EnterScope();
            ListDemand result = ListDemand.None;
            foreach (var subscription in _subscriptions) result = result.Union(subscription.Demand);
            return result;
        }
    }
    public int SubscriberCount { get { using var _ = _gate.EnterScope(); return _subscriptions.Count; } }

    public ListSubscription<T> Subscribe(Action onAvailable)
    {
        ArgumentNullException.ThrowIfNull(onAvailable);
        using var _ = _gate.EnterScope();
        // Taking the same lock as Publish keeps any update from falling between the subscription's
        // Initial list and its first queued change.
        var subscription = new ListSubscription<T>(this, onAvailable, _current);
        _subscriptions.Add(subscription);
        return subscription;
    }

    public void Publish(ListUpdate<T> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        ListSubscription<T>[] targets;
        using (_gate.EnterScope())
        {
            _current = update.Snapshot;
            targets = [.. _subscriptions.Where(subscription => subscription.Enqueue(update))];
        }
        // Signaling outside the lock lets onAvailable callbacks call back into the feed.
        foreach (var target in targets) target.Signal();
    }

    internal void Remove(ListSubscription<T> subscription) { using (_gate.EnterScope()) _subscriptions.Remove(subscription); _demandChanged?.Invoke(); }
    internal void OnDemandChanged() => _demandChanged?.Invoke();
}
