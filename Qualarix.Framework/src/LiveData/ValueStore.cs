/*
 * Wraps a keyed store under one fixed key to expose a single value that can be observed, edited,
 * refreshed and persisted with debounced write-behind. An observer copies the store's value for
 * that key into a ValueSource, which notifies subscribers only when the value differs. ValueDraft
 * applies the same pattern over a keyed draft, holding uncommitted edits until CommitAsync.
 */
namespace Qualarix.Framework.LiveData;

/// <summary>单值存储：可订阅的当前值，编辑经防抖写回持久化。</summary>
public sealed class ValueStore<T> : IValueSource<T>, IAsyncDisposable where T : class
{
    private const byte Key = 0;
    private readonly KeyedStore<byte, T, T> _store;
    private readonly ValueSource<T> _value;
    private readonly IDisposable _subscription;

    /// <summary>
    /// 默认 300 ms 防抖; 传 <paramref name="write"/> 可替换写回选项。
    /// </summary>
    public ValueStore(
        T initial,
        Func<T, CancellationToken, Task>? save = null,
        WriteBehindOptions<T>? write = null)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _value = new ValueSource<T>(initial);
        _store = new KeyedStore<byte, T, T>(
            _ => Key,
            new KeyedStoreOptions<byte, T, T>
            {
                Persist = save == null ? null : (values, cancellation) => save(values[^1], cancellation),
                Write = (write ?? new WriteBehindOptions<T> { Delay = TimeSpan.FromMilliseconds(300) })
                    with { Coalesce = values => values.Count > 1 ? new[] { values[^1] } : values }
            });
        // The load is started without awaiting; Value already returns initial through the
        // ValueSource created above.
        _store.LoadAsync(new[] { initial });
        _subscription = _store.Subscribe(new Observer(_value));
    }

    public T Value => _value.Value;

    /// <summary>持久化失败时触发。</summary>
    public event EventHandler<StoreEditFailedEventArgs<byte>>? EditFailed
    {
        add => _store.EditFailed += value;
        remove => _store.EditFailed -= value;
    }

    public IDisposable Subscribe(Action onChanged) => _value.Subscribe(onChanged);

    public StoreEdit Edit(Func<T, T> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var edit = new StoreEdit();
        // The edit is posted to the store's executor, so the StoreEdit is returned before the
        // change runs; the last delegate supplies the visible value when the store calls it.
        _store.Executor.Post(() => _store.ApplyEdit(edit,
            new[] { new KeyValuePair<byte, Func<T, T>>(Key, value => change(value)) },
            () => new[] { _store.GetVisible(Key) }));
        return edit;
    }

    public Task RefreshAsync(Func<CancellationToken, Task<T>> read, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        // The single read result is wrapped in a one-element array to fit the store's list-based
        // refresh.
        return _store.RefreshAsync(async cancellation => new[] { await read(cancellation).ConfigureAwait(false) }, token);
    }

    public Task FlushAsync() => _store.FlushAsync();

    /// <summary>创建用于未提交编辑的草稿。</summary>
    public ValueDraft<T> CreateDraft() => new(_store.CreateDraft());

    /// <summary>退订并释放底层存储。</summary>
    public async ValueTask DisposeAsync()
    {
        _subscription.Dispose();
        await _store.DisposeAsync().ConfigureAwait(false);
    }

    private sealed class Observer(ValueSource<T> value) : IKeyedObserver<byte, T>
    {
        public void OnReset(KeyedSnapshot<byte, T> snapshot)
        {
            // A snapshot without the key leaves the current value unchanged.
            if (snapshot.Items.TryGetValue(Key, out var item))
                value.Set(item);
        }

        public void OnChanged(KeyedSnapshot<byte, T> snapshot, IReadOnlyList<KeyChange<byte, T>> changes) =>
            OnReset(snapshot);
    }
}

/// <summary>单值草稿：未提交的编辑，提交后写回存储。</summary>
public sealed class ValueDraft<T> : IValueSource<T>, IDisposable where T : class
{
    private const byte Key = 0;
    private readonly KeyedDraft<byte, T, T> _draft;
    /// <summary>
    /// Starts as default, which is null under the class constraint, until the draft observer
    /// delivers a value.
    /// </summary>
    private readonly ValueSource<T> _value = new(default!);
    private readonly IDisposable _subscription;

    internal ValueDraft(KeyedDraft<byte, T, T> draft)
    {
        _draft = draft;
        _subscription = draft.Subscribe(new Observer(_value));
    }

    /// <summary>
    /// Null means the draft has not reported a value yet, so reading throws instead of returning
    /// null.
    /// </summary>
    public T Value => _value.Value ?? throw new InvalidOperationException("草稿还没有取得初始值, 先订阅再读取.");
    public IValueSource<bool> HasChanges => _draft.HasChanges;
    public IDisposable Subscribe(Action onChanged) => _value.Subscribe(onChanged);

    public void Edit(Func<T, T> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        _draft.Edit(Key, value => change(value));
    }

    /// <summary>
    /// The delegate reads the store's visible value for the key at the time the commit calls it.
    /// </summary>
    public Task CommitAsync() => _draft.CommitAsync(() => new[] { _draft.Store.GetVisible(Key) });

    public void Discard() => _draft.Discard();

    public void Dispose()
    {
        _subscription.Dispose();
        _draft.Dispose();
    }

    private sealed class Observer(ValueSource<T> value) : IKeyedObserver<byte, T>
    {
        public void OnReset(KeyedSnapshot<byte, T> snapshot)
        {
            if (snapshot.Items.TryGetValue(Key, out var item))
                value.Set(item);
        }

        public void OnChanged(KeyedSnapshot<byte, T> snapshot, IReadOnlyList<KeyChange<byte, T>> changes) =>
            OnReset(snapshot);
    }
}
