using System.Collections.Immutable;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// An uncommitted overlay on a <see cref="KeyedStore{TKey, T, TOp}"/>: its own edits lie over the
/// store's values and are replayed over every new store snapshot until they are committed or
/// discarded. All state changes run on the store's executor.
/// </summary>
public sealed class KeyedDraft<TKey, T, TOp> : IKeyedSource<TKey, T>, IDisposable where T : class
{
    private readonly Dictionary<TKey, List<Func<T, T?>>> _edits;
    private readonly List<IKeyedObserver<TKey, T>> _observers = [];
    private readonly Dictionary<TKey, (T? Previous, T? Next)> _batch;
    private readonly List<TKey> _batchOrder = [];
    private readonly ValueSource<bool> _hasChanges = new(false);
    private KeyedSnapshot<TKey, T> _published;
    private ImmutableDictionary<TKey, T>.Builder? _visible;
    private int _disposed;

    internal KeyedDraft(KeyedStore<TKey, T, TOp> store)
    {
        Store = store;
        _published = store.Current;
        _edits = new Dictionary<TKey, List<Func<T, T?>>>(_published.Items.KeyComparer);
        _batch = new Dictionary<TKey, (T?, T?)>(_published.Items.KeyComparer);
    }

    internal KeyedStore<TKey, T, TOp> Store { get; }

    public KeyedSnapshot<TKey, T> Current => Volatile.Read(ref _published);

    /// <summary>
    /// True while the draft holds edits that are neither committed nor discarded.
    /// </summary>
    public IValueSource<bool> HasChanges => _hasChanges;

    /// <summary>
    /// The observer first gets a reset with the draft's snapshot.
    /// </summary>
    public IDisposable Subscribe(IKeyedObserver<TKey, T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        Store.Executor.Post(() =>
        {
            _observers.Add(observer);
            observer.OnReset(_published);
        });
        return new Unsubscriber(() => Store.Executor.Post(() => _observers.Remove(observer)));
    }

    public void Edit(TKey key, Func<T, T?> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Store.Executor.Post(() =>
        {
            if (!_edits.TryGetValue(key, out var edits)) _edits[key] = edits = [];
            edits.Add(change);
            Recompute(key, Store.GetVisible(key));
            _hasChanges.Set(true);
        });
    }

    /// <summary>
    /// Hands the draft's edits to the store as one edit and completes when it is durable; a failed
    /// write faults the task and the store rolls the values back.
    /// </summary>
    public Task CommitAsync(Func<IReadOnlyList<TOp>> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        var edit = new StoreEdit();
        Store.Executor.Post(() =>
        {
            if (_edits.Count == 0)
            {
                edit.SetApplied();
                edit.SetDurable();
                return;
            }
            KeyValuePair<TKey, Func<T, T?>>[] changes = [.. _edits.Select(pair => KeyValuePair.Create(pair.Key, Compose(pair.Value)))];
            _edits.Clear();
            Store.ApplyEdit(edit, changes, operations);
            // The store's visible values now carry the committed edits, so the draft keeps showing
            // the same values.
            foreach (var (key, _) in changes) Recompute(key, Store.GetVisible(key));
            _hasChanges.Set(false);
        });
        return edit.Durable;
    }

    public void Discard() => Store.Executor.Post(() =>
    {
        var keys = _edits.Keys.ToArray();
        _edits.Clear();
        foreach (var key in keys) Recompute(key, Store.GetVisible(key));
        _hasChanges.Set(false);
    });

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Store.Executor.Post(() =>
        {
            Store.RemoveDraft(this);
            _observers.Clear();
        });
    }

    internal void Attach(KeyedSnapshot<TKey, T> snapshot) => _published = snapshot;

    /// <summary>
    /// Rebases the local edits on the keys the store just changed.
    /// </summary>
    internal void OnStoreChanged(KeyedSnapshot<TKey, T> snapshot, IReadOnlyList<KeyChange<TKey, T>> changes)
    {
        foreach (var change in changes)
            Recompute(change.Key, snapshot.Items.TryGetValue(change.Key, out var value) ? value : null);
    }

    internal void PublishPending()
    {
        if (_visible is null) return;
        var changes = new List<KeyChange<TKey, T>>(_batchOrder.Count);
        foreach (var key in _batchOrder)
        {
            var (previous, next) = _batch[key];
            if (!SameValue(previous, next)) changes.Add(new KeyChange<TKey, T>(key, previous, next));
        }
        _batch.Clear();
        _batchOrder.Clear();
        var items = _visible.ToImmutable();
        _visible = null;
        if (changes.Count == 0) return;

        var snapshot = new KeyedSnapshot<TKey, T>(_published.Version + 1, items);
        Volatile.Write(ref _published, snapshot);
        foreach (var observer in _observers.ToArray()) observer.OnChanged(snapshot, changes);
    }

    private static Func<T, T?> Compose(List<Func<T, T?>> edits) => value =>
    {
        T? next = value;
        foreach (var edit in edits) if (next is not null) next = edit(next);
        return next;
    };

    private void Recompute(TKey key, T? storeValue)
    {
        // Like the store, an absent key skips the edits, which are written for existing records.
        var next = storeValue;
        if (_edits.TryGetValue(key, out var edits))
            foreach (var edit in edits) if (next is not null) next = edit(next);

        _visible ??= _published.Items.ToBuilder();
        var visible = _visible.GetValueOrDefault(key);
        if (SameValue(visible, next)) return;
        if (next is null) _visible.Remove(key);
        else _visible[key] = next;

        if (_batch.TryGetValue(key, out var pair)) _batch[key] = (pair.Previous, next);
        else
        {
            _batch[key] = (visible, next);
            _batchOrder.Add(key);
        }
    }

    private bool SameValue(T? a, T? b) => a is null ? b is null : b is not null && _published.Items.ValueComparer.Equals(a, b);

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        public void Dispose() => Interlocked.Exchange(ref dispose!, null)?.Invoke();
    }
}
