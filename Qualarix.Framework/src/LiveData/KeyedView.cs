/*
 * Keeps a sorted, optionally filtered list of a keyed source's values and publishes it as a
 * ListSource. Source resets and change batches are posted to Executor. Each one stores the latest
 * snapshot, then either rebuilds the list from it or patches the working list change by change
 * with binary searches. Items sort by the optional comparer with ties broken by key.
 */
using Qualarix.Framework.Threading;
using System.Runtime.CompilerServices;

namespace Qualarix.Framework.LiveData;

public sealed class KeyedView<TKey, T> : ListSource<T>, IKeyedObserver<TKey, T>, IListIndex<TKey, T>
    where T : class
{
    private readonly Func<T, TKey> _key;
    private readonly IComparer<TKey> _keyOrder;
    private readonly Func<T, T, int> _search;
    private readonly IDisposable _subscription;
    private KeyedSnapshot<TKey, T>? _snapshot;

    public KeyedView(IKeyedSource<TKey, T> source, Func<T, TKey> key, IComparer<T>? order = null,
        Func<T, bool>? filter = null, IComparer<TKey>? keyOrder = null)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(key);
        _key = key;
        Order = order;
        Filter = filter;
        _keyOrder = keyOrder ?? (typeof(TKey) == typeof(string)
            ? (IComparer<TKey>)StringComparer.Ordinal : Comparer<TKey>.Default);
        _search = Compare;
        _subscription = source.Subscribe(this);
    }

    private IComparer<T>? Order { get; set; }
    private Func<T, bool>? Filter { get; set; }
    /// <summary>
    /// Filter and order changes rebuild the whole list, because any item's inclusion or position
    /// may change.
    /// </summary>
    public void SetFilter(Func<T, bool>? filter) => Executor.Post(() => { Filter = filter; Rebuild(); });
    public void SetOrder(IComparer<T>? order) => Executor.Post(() => { Order = order; Rebuild(); });
    /// <summary>
    /// Searches the published list, not the in-progress one; a match needs equal order and equal
    /// key, and a miss returns -1.
    /// </summary>
    public int IndexOf(T item) { ArgumentNullException.ThrowIfNull(item); int r = Current.BinarySearch(item, _search); return r < 0 ? -1 : r; }

    int? IListIndex<TKey, T>.IndexOf(SparseList<T> list, TKey key, T? hint)
    {
        var snapshot = Volatile.Read(ref _snapshot);
        // The snapshot's value for the key is tried first, then the caller's hint. Binary search
        // needs every item loaded, and a hit counts only if its key matches, since a stale
        // candidate can land on another item.
        T? current = snapshot?.Items.TryGetValue(key, out var value) == true ? value : null;
        foreach (var guess in new[] { current, hint })
        {
            if (guess is not null && list.IsFullyLoaded)
            {
                var index = list.BinarySearch(guess, _search);
                if (index >= 0 && _keyOrder.Compare(_key(list[index]), key) == 0) return index;
            }
        }
        return null;
    }

    public override ValueTask DisposeAsync() { _subscription.Dispose(); return base.DisposeAsync(); }
    void IKeyedObserver<TKey, T>.OnReset(KeyedSnapshot<TKey, T> snapshot) => Executor.Post(() => { Volatile.Write(ref _snapshot, snapshot); Rebuild(); });
    void IKeyedObserver<TKey, T>.OnChanged(KeyedSnapshot<TKey, T> snapshot, IReadOnlyList<KeyChange<TKey, T>> changes) => Executor.Post(() => Apply(snapshot, changes));

    private void Apply(KeyedSnapshot<TKey, T> snapshot, IReadOnlyList<KeyChange<TKey, T>> changes)
    {
        Volatile.Write(ref _snapshot, snapshot);
        // Large batches are rebuilt instead of patched: the limit is the larger of 256 and an
        // eighth of the list, e.g. 1,250 for 10,000 items.
        if (changes.Count > Math.Max(256, Working.Count / 8)) { Rebuild(); return; }
        // If any change can't be placed, the list is rebuilt from the snapshot stored above, and
        // Editor.Reset drops the edits made so far.
        foreach (var item in changes) if (!ApplyOne(item.Old, item.New)) { Rebuild(); return; }
    }

    private bool ApplyOne(T? old, T? value)
    {
        bool wasIn = old is not null && Included(old), isIn = value is not null && Included(value);
        SparseList<T> working = Working;
        if (wasIn && isIn)
        {
            var oldIndex = working.BinarySearch(old!, _search);
            if (oldIndex < 0) return false;
            var exactNewIndex = working.BinarySearch(value!, _search);
            // The insertion point is found with old still in the list, so a point after old shifts
            // down by one: old at 2 and insertion point 5 give 4.
            var newIndex = exactNewIndex >= 0 ? exactNewIndex : ~exactNewIndex > oldIndex ? ~exactNewIndex - 1 : ~exactNewIndex;
            if (exactNewIndex >= 0 && exactNewIndex != oldIndex) return false;
            if (newIndex != oldIndex) Editor.Move(oldIndex, newIndex);
            Editor.Set(newIndex, value!);
            return true;
        }
        else if (wasIn)
        {
            var index = working.BinarySearch(old!, _search);
            if (index < 0) return false;
            Editor.RemoveAt(index);
        }
        if (isIn)
        {
            // Read again because the removal above gave the editor a new list.
            var insertAt = Working.BinarySearch(value!, _search);
            if (insertAt >= 0) return false;
            Editor.Insert(~insertAt, value!);
        }
        return true;
    }

    private void Rebuild()
    {
        if (_snapshot is null) return;
        var values = Filter is null ? [.. _snapshot.Items.Values] : _snapshot.Items.Values.Where(Filter);
        var array = values.ToArray();
        Array.Sort(array, Compare);
        Editor.Reset(SparseList<T>.Create(array));
    }
    private bool Included(T item) => Filter?.Invoke(item) ?? true;
    /// <summary>
    /// Order decides first and key order breaks ties, so items with distinct keys never compare
    /// equal.
    /// </summary>
    private int Compare(T a, T b) { int result = Order?.Compare(a, b) ?? 0; return result == 0 ? _keyOrder.Compare(_key(a), _key(b)) : result; }
}
