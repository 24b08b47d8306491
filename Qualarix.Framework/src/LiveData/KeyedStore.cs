/*
 * Holds a keyed set of records as a confirmed map, filled from reads or confirmed writes, plus a
 * per-key list of pending change functions. The visible value of a key is its confirmed value with
 * its pending changes replayed. Edits are posted to the serial executor and applied at once to a
 * mutable builder. When a write-behind writer exists, their operations are queued to it, and
 * completion is posted back to confirm, mark or roll back the edit. Refreshes take a ticket and
 * the current persist sequence before reading, so stale or out-of-order results are discarded.
 * Publish, the executor's first callback, freezes the builder into a versioned snapshot and
 * notifies observers and drafts.
 */
using System.Collections.Immutable;
using Qualarix.Framework.Threading;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// 本地记录库: 内存里是全量, 按键换新快照发布.
///
/// 改动写进内存即可见, 后台把写操作入队落库. 写失败时改动撤回, 并发出 <see cref="EditFailed"/>.
///
/// <see cref="KeyedStoreOptions{TKey, T, TOp}.ConfirmOnPersist"/>控制写成功后是不是立刻把结果挪进确认版.
/// 关掉之后改动留在待写队列里, 直到落库之后开始的刷新把它读回来.
/// </summary>
public sealed class KeyedStore<TKey, T, TOp> : IKeyedSource<TKey, T>, IAsyncDisposable where T : class {
    internal Func<T, TKey> KeySelector => _key;

    /// <summary>
    /// Serial queue through which the store's mutable state is changed; Publish is handed to it at
    /// construction.
    /// </summary>
    internal SerialExecutor Executor { get; }

    /// <summary>
    /// Per key for the current publish cycle: the visible value before the first change in the
    /// cycle, and the latest value.
    /// </summary>
    private readonly Dictionary<TKey, (T? Previous, T? Next)> _batch;
    /// <summary>
    /// Keeps keys in the order they first changed in the cycle, so change lists follow that order.
    /// </summary>
    private readonly List<TKey> _batchOrder = new();
    /// <summary>
    /// Edits applied since the last publish; Publish calls SetApplied on them after the store
    /// snapshot is out.
    /// </summary>
    private readonly List<StoreEdit> _appliedEdits = new();
    private readonly List<KeyedDraft<TKey, T, TOp>> _drafts = new();
    private readonly List<IKeyedObserver<TKey, T>> _observers = new();

    /// <summary>
    /// Persist sequence at which Confirm last set a key; a refresh whose mark is lower keeps the
    /// local value for that key.
    /// </summary>
    private readonly Dictionary<TKey, long> _confirmedAt;
    private readonly Func<T, TKey> _key;
    /// <summary>
    /// Ticket of the newest partial read applied to each key.
    /// </summary>
    private readonly Dictionary<TKey, long> _keyTicket;

    private readonly KeyedStoreOptions<TKey, T, TOp> _options;
    /// <summary>
    /// Pending changes per key in edit order; ids come from _editSequence, so they increase.
    /// </summary>
    private readonly Dictionary<TKey, List<PendingEdit>> _pending;
    private readonly IEqualityComparer<T> _valueComparer;
    private readonly WriteBehind<TOp>? _writer;

    /// <summary>
    /// Highest full-refresh ticket applied; any refresh with a ticket at or below it is discarded.
    /// </summary>
    private long _appliedFullTicket;
    /// <summary>
    /// Not readonly because ApplyFull replaces the whole map.
    /// </summary>
    private Dictionary<TKey, T?> _confirmed;
    private long _editSequence;
    /// <summary>
    /// Bumped on each successful persist or immediate confirm; refreshes capture it as their mark.
    /// </summary>
    private long _persistSequence;
    private KeyedSnapshot<TKey, T> _published;
    /// <summary>
    /// Shared by full and partial refreshes, so their tickets order them against each other.
    /// </summary>
    private long _refreshTicket;
    /// <summary>
    /// Built lazily from the published items on the first Recompute of a cycle; null between
    /// cycles.
    /// </summary>
    private ImmutableDictionary<TKey, T>.Builder? _visible;

    /// <summary>
    /// 创建一份空库. 数据靠 <see cref="RefreshAsync(Func{CancellationToken, Task{IEnumerable{T}}}, CancellationToken)"/>或<see cref="LoadAsync(IEnumerable{T})"/>填进来.
    /// </summary>
    public KeyedStore( Func<T, TKey> key, KeyedStoreOptions<TKey, T, TOp>? options = null ) {
        ArgumentNullException.ThrowIfNull( key );

        _key = key;
        _options = options ?? new KeyedStoreOptions<TKey, T, TOp>();

        // Every internal map uses the same key comparer, and the snapshot dictionary also gets the
        // value comparer.
        var keyComparer = _options.KeyComparer ?? EqualityComparer<TKey>.Default;
        _valueComparer = _options.ValueComparer ?? EqualityComparer<T>.Default;

        _confirmed = new Dictionary<TKey, T?>( keyComparer );
        _pending = new Dictionary<TKey, List<PendingEdit>>( keyComparer );
        _confirmedAt = new Dictionary<TKey, long>( keyComparer );
        _keyTicket = new Dictionary<TKey, long>( keyComparer );
        _batch = new Dictionary<TKey, (T?, T?)>( keyComparer );

        _published = new KeyedSnapshot<TKey, T>( 0, ImmutableDictionary.Create<TKey, T>( keyComparer, _valueComparer ) );

        // Exceptions reported by the executor surface through the Error event.
        Executor = new SerialExecutor( Publish, error => Error?.Invoke( this, new ListSourceErrorEventArgs( error ) ) );

        // Without Persist there is no writer, so every edit is confirmed the moment it is applied.
        if ( _options.Persist is not null ) {
            _writer = new WriteBehind<TOp>( _options.Persist, _options.Write );
        }
    }

    /// <summary>
    /// 当前发布的快照, 包含还没落库的改动.
    /// </summary>
    public KeyedSnapshot<TKey, T> Current => Volatile.Read( ref _published );

    /// <summary>
    /// 写系统失败. 对应的改动已经撤回.
    /// </summary>
    public event EventHandler<StoreEditFailedEventArgs<TKey>>? EditFailed;

    /// <summary>
    /// 后台出错.
    /// </summary>
    public event EventHandler<ListSourceErrorEventArgs>? Error;

    /// <summary>
    /// 比较排查的提示. 一次读取里几乎每条记录都被判为变化却没有内容不同的时候发, 记录里有按引用比较的成员, 界面每次刷新都会整体重排.
    ///
    /// 只在调试版本里算, 发布版不发提示的同时连判断都不做.
    /// </summary>
    public event EventHandler<KeyedStoreDiagnosticEventArgs>? Diagnostic;

    /// <summary>
    /// 挂一个按键观察者. 第一件事送重置快照. 取消订阅后即使事件排在队尾发出去也不会再到达.
    /// </summary>
    public IDisposable Subscribe( IKeyedObserver<TKey, T> observer ) {
        ArgumentNullException.ThrowIfNull( observer );

        // Adding the observer and sending the reset in one work item means it sees the current
        // snapshot before any later change.
        Executor.Post( () => {
            _observers.Add( observer );
            observer.OnReset( _published );
        } );

        // Removal is posted too, so it is ordered after any publish already queued.
        return new Unsubscriber( () => Executor.Post( () => _observers.Remove( observer ) ) );
    }

    /// <summary>
    /// 整体刷新: 用参数读全部记录, 以读到的为准替换确认版; 读取开始之后才落库的记录保留本地值.
    /// </summary>
    public async Task RefreshAsync(
        Func<CancellationToken, Task<IEnumerable<T>>?> readAll, CancellationToken token = default
    ) {
        ArgumentNullException.ThrowIfNull( readAll );

        ( var ticket, var mark ) = await Executor.InvokeAsync( () => (++_refreshTicket, _persistSequence) ).ConfigureAwait( false );

        var items = await readAll( token ).ConfigureAwait( false );

        // Results are applied on the executor, then the call waits for the queue to go idle before
        // returning.
        await Executor.InvokeAsync( () => ApplyFull( ticket, mark, items ) ).ConfigureAwait( false );
        await Executor.WhenIdleAsync().ConfigureAwait( false );
    }

    /// <summary>
    /// 刷新指定的几条. 读不到的键当作已经删除.
    /// </summary>
    public async Task RefreshAsync(
        IReadOnlyCollection<TKey> keys, Func<CancellationToken, Task<IEnumerable<T>>?> readSome, CancellationToken token = default
    ) {
        ArgumentNullException.ThrowIfNull( keys );
        ArgumentNullException.ThrowIfNull( readSome );
        // An empty key set returns without taking a ticket.
        if ( keys.Count == 0 ) return;

        ( var ticket, var mark ) = await Executor.InvokeAsync( () => (++_refreshTicket, _persistSequence) ).ConfigureAwait( false );

        var items = await readSome( token ).ConfigureAwait( false );

        // Applied even if a full refresh started later, unless that full refresh has already
        // landed.
        await Executor.InvokeAsync( () => ApplySome( ticket, mark, keys, items ) ).ConfigureAwait( false );
        await Executor.WhenIdleAsync().ConfigureAwait( false );
    }

    /// <summary>
    /// 从磁盘加载时用, 不碰后台落库.
    /// </summary>
    public async Task LoadAsync( IEnumerable<T>? items ) {
        ArgumentNullException.ThrowIfNull( items );

        // Enumerated on the caller's thread, before the work is posted.
        var materialized = items.ToArray();

        await Executor.InvokeAsync( () => {
            var ticket = ++_refreshTicket;
            // The mark is the current persist sequence, so every _confirmedAt entry and every
            // persisted pending change is dropped, and no older key ticket survives. The loaded
            // items replace the confirmed map; unpersisted pending changes stay on top.
            ApplyFull( ticket, _persistSequence, materialized );
        } ).ConfigureAwait( false );

        await Executor.WhenIdleAsync().ConfigureAwait( false );
    }

    /// <summary>
    /// 外部已经确认这些记录: 直接写进确认版, 还没落库的局部改动照旧叠在上面.
    /// </summary>
    public async Task ConfirmAsync(
        IEnumerable<T> upserts, IEnumerable<TKey>? removals = null
    ) {
        ArgumentNullException.ThrowIfNull( upserts );

        var items = upserts.ToArray();
        // Removals run before upserts, so a key in both ends up with the upserted record.
        var removed = removals?.ToArray() ?? [];

        await Executor.InvokeAsync( () => {
            foreach ( var key in removed ) SetConfirmed( key, null );
            foreach ( var item in items ) SetConfirmed( _key( item ), item );
        } ).ConfigureAwait( false );

        await Executor.WhenIdleAsync().ConfigureAwait( false );
    }

    /// <summary>
    /// 改一条记录, 单步写.
    /// </summary>
    public StoreEdit Edit( TKey key, Func<T, T?> change, params TOp[] operations ) =>
        Edit( [new KeyValuePair<TKey, Func<T, T?>>( key, change )], operations );

    /// <summary>
    /// 改几条记录, 写系统收到后原子落库.
    /// </summary>
    public StoreEdit Edit(
        IEnumerable<KeyValuePair<TKey, Func<T, T?>>> changes, IReadOnlyList<TOp> operations
    ) {
        ArgumentNullException.ThrowIfNull( changes );
        ArgumentNullException.ThrowIfNull( operations );

        var edit = new StoreEdit();
        // Materialized now; the returned edit is handed back before it is applied on the executor.
        var list = changes.ToArray();

        Executor.Post( () => ApplyEdit( edit, list, () => operations ) );

        return edit;
    }

    /// <summary>
    /// 等队列里排队的事做完. 写系统还没落库的改动不等.
    /// </summary>
    public Task WhenIdleAsync() => Executor.WhenIdleAsync();

    /// <summary>
    /// 等写系统落库.
    /// </summary>
    public async Task FlushAsync() {
        await Executor.WhenIdleAsync().ConfigureAwait( false );

        // Waiting for the executor first ensures edits posted earlier have queued their operations
        // to the writer.
        if ( _writer is not null ) {
            await _writer.FlushAsync().ConfigureAwait( false );
        }
    }

    /// <summary>
    /// 创建一份挂在库上的草稿, 它从当前快照开始.
    /// </summary>
    public KeyedDraft<TKey, T, TOp> CreateDraft() {
        var draft = new KeyedDraft<TKey, T, TOp>( this );
        // The draft attaches to whatever snapshot is published when this work item runs, not when
        // CreateDraft was called.
        Executor.Post( () => {
            _drafts.Add( draft );
            draft.Attach( _published );
        } );

        return draft;
    }

    /// <summary>
    /// 等队列做完, 再释放写系统.
    /// </summary>
    public async ValueTask DisposeAsync() {
        await Executor.WhenIdleAsync().ConfigureAwait( false );

        if ( _writer is not null ) {
            await _writer.DisposeAsync().ConfigureAwait( false );
        }
    }

    /// <summary>
    /// 本地库里的当前值, 包含还没写的改动.
    /// </summary>
    internal T? GetVisible( TKey key ) =>
        ( _visible is not null ? ( IReadOnlyDictionary<TKey, T> )_visible : _published.Items ).TryGetValue( key, out var value ) ? value : null;

    internal void RemoveDraft( KeyedDraft<TKey, T, TOp> draft ) => _drafts.Remove( draft );

    internal void ApplyEdit(
        StoreEdit edit, IReadOnlyList<KeyValuePair<TKey, Func<T, T?>>> changes, Func<IReadOnlyList<TOp>> operationsFactory
    ) {
        // One id covers every key of the edit; a key listed twice gets two pending entries with
        // the same id, replayed in order.
        var id = ++_editSequence;

        var keys = new List<TKey>( changes.Count );

        foreach ( var (key, change) in changes ) {
            if ( !_pending.TryGetValue( key, out var edits ) ) {
                _pending[key] = edits = [];
            }

            edits.Add( new PendingEdit( id, change ) );
            keys.Add( key );
            Recompute( key );
        }

        _appliedEdits.Add( edit );

        // Called after the changes are in the builder, so a factory reading GetVisible sees the
        // edited values.
        var operations = operationsFactory();

        // An empty operation list is treated as already durable: confirmed at once with a fresh
        // persist sequence.
        if ( _writer is null || operations.Count == 0 ) {
            // 没有写系统或者没有要写的 => 立刻生效.
            Confirm( id, keys, ++_persistSequence );
            edit.SetDurable();

            return;
        }

        // The continuation runs synchronously on the completing thread but only posts; all state
        // changes happen on the executor.
        _writer.EnqueueAsync( operations ).ContinueWith(
            write => Executor.Post( () => Written( id, keys, write, edit ) ), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default
        );
    }

    private void Written(
        long id, List<TKey> keys, Task write, StoreEdit edit
    ) {
        if ( write.IsCompletedSuccessfully ) {
            var sequence = ++_persistSequence;

            if ( _options.ConfirmOnPersist ) {
                // 已经落库: 结果挪进确认版, 记下落库序号, 更早开始的刷新不会把它换回去.
                Confirm( id, keys, sequence );
            }
            else {
                // 只记下落库序号, 等落库之后开始的刷新读到它再丢掉.
                foreach ( var key in keys ) {
                    if ( _pending.TryGetValue( key, out var edits ) ) {
                        foreach ( var pending in edits.Where( pending => pending.Id == id ) ) {
                            pending.PersistedAt = sequence;
                        }
                    }
                }
            }

            edit.SetDurable();

            return;
        }

        // A faulted write reports its base exception; a canceled one gets an
        // OperationCanceledException.
        var error = write.Exception?.GetBaseException() ?? new OperationCanceledException( "写入被取消." );

        // Rollback removes only this edit's changes; the key then shows the confirmed value with
        // the remaining edits replayed.
        foreach ( var key in keys ) {
            if ( _pending.TryGetValue( key, out var edits ) ) {
                edits.RemoveAll( pending => pending.Id == id );
                if ( edits.Count == 0 ) _pending.Remove( key );

                Recompute( key );
            }
        }

        edit.Fail( error );

        // Keys are copied, so handlers get their own collection.
        EditFailed?.Invoke( this, new StoreEditFailedEventArgs<TKey>( error, [.. keys] ) );
    }

    /// <summary>
    /// Folds this edit's changes into the confirmed value and removes them from the pending list.
    /// </summary>
    private void Confirm( long id, List<TKey> keys, long sequence ) {
        foreach ( var key in keys ) {
            if ( !_pending.TryGetValue( key, out var edits ) ) continue;

            var final = _confirmed.GetValueOrDefault( key );

            foreach ( var edit in edits.Where( pending => pending.Id == id ) ) {
                // If there is no confirmed record, the changes are skipped and final stays null,
                // so the key is removed from the confirmed map; a change returning null deletes it
                // the same way.
                if ( final is not null ) final = edit.Change( final );
            }

            edits.RemoveAll( pending => pending.Id == id );
            if ( edits.Count == 0 ) _pending.Remove( key );

            if ( final is null ) _confirmed.Remove( key );
            else _confirmed[key] = final;
            // Set even when the key was removed, so a refresh started before this sequence cannot
            // bring the record back.
            _confirmedAt[key] = sequence;

            Recompute( key );
        }
    }

    private void ApplyFull( long ticket, long mark, IEnumerable<T> items ) {
        // A full refresh that started before one already applied is dropped.
        if ( ticket <= _appliedFullTicket ) return;
        _appliedFullTicket = ticket;

        var incoming = new Dictionary<TKey, T?>( _confirmed.Comparer );

        foreach ( var item in items ) incoming[_key( item )] = item;

        // 取全量会清掉比它早开始的分键令牌: 重建之后它们必须重新说话, 别再拿老数字挡掉新读取.
        // 比它晚开始的分键读取已经落地 => 那些键读到的更新, 留着.
        foreach ( var (key, keyTicket) in _keyTicket.ToArray() ) {
            if ( keyTicket <= ticket ) _keyTicket.Remove( key );
            else if ( _confirmed.TryGetValue( key, out var current ) ) incoming[key] = current;
            else incoming.Remove( key );
        }

        // 读取开始之前落库的 => 以这次读取为准; 读取开始之后才落库的 => 留着本地值, 不会在发布时变回去.
        foreach ( var (key, at) in _confirmedAt.ToArray() ) {
            if ( at <= mark ) _confirmedAt.Remove( key );
            else if ( _confirmed.TryGetValue( key, out var current ) ) incoming[key] = current;
            else incoming.Remove( key );
        }

        var changed = new List<TKey>();

        // Changed keys are collected against the old map before it is replaced; keys only on the
        // old side count as removals.
        foreach ( var (key, item) in incoming ) {
            if ( !_confirmed.TryGetValue( key, out var current ) || !_valueComparer.Equals( current, item ) ) changed.Add( key );
        }

        foreach ( var key in _confirmed.Keys ) {
            if ( !incoming.ContainsKey( key ) ) changed.Add( key );
        }

        // Marked Conditional DEBUG, so release builds drop this call entirely.
        DiagnoseEquality( incoming, changed );

        _confirmed = incoming;

        // Pending changes persisted at or before the mark are already in the read, so they are
        // removed and their keys recomputed as well.
        changed.AddRange( DropConfirmedEdits( mark, null ) );

        foreach ( var key in changed ) Recompute( key );
    }

    private void ApplySome(
        long ticket, long mark, IReadOnlyCollection<TKey> keys, IEnumerable<T> items
    ) {
        // 已经有开始更晚的全量刷新落地 => 这次结果过时, 丢掉.
        if ( ticket <= _appliedFullTicket ) return;

        var got = new Dictionary<TKey, T?>( _confirmed.Comparer );

        // Records outside the requested keys are ignored, because only keys in scope are visited.
        foreach ( var item in items ) got[_key( item )] = item;

        var scope = new HashSet<TKey>( keys, _confirmed.Comparer );

        // 同一个键只认开始更晚的读取, 乱序返回的旧结果挡掉.
        foreach ( var key in scope ) {
            // Example: ticket 8 already applied for a key and ticket 6 arrives, so it is skipped.
            // The ticket is recorded before the persist check, so even a skipped key still blocks
            // older reads.
            if ( _keyTicket.TryGetValue( key, out var previous ) && previous >= ticket ) continue;

            _keyTicket[key] = ticket;

            // 读取开始之后这条又落过库 => 读到的可能是旧值, 不动.
            if ( _confirmedAt.TryGetValue( key, out var at ) && at > mark ) continue;
            _confirmedAt.Remove( key );

            // A requested key missing from the results becomes null and is removed.
            SetConfirmed( key, got.GetValueOrDefault( key ) );
        }

        // 读取开始之前已经落库的局部改动已经包含在结果里, 丢掉.
        foreach ( var key in DropConfirmedEdits( mark, scope ) ) Recompute( key );
    }

    [System.Diagnostics.Conditional( "DEBUG" )]
    private void DiagnoseEquality( Dictionary<TKey, T?> incoming, List<TKey> changed ) {
        // Samples up to 64 changed keys present on both sides and counts those whose ToString
        // output matches.
        if ( changed.Count < 16 ) return;

        var compared = 0;
        var spurious = 0;

        foreach ( var key in changed ) {
            if ( !_confirmed.TryGetValue( key, out var previous ) || !incoming.TryGetValue( key, out var current ) ) continue;

            compared++;
            if ( string.Equals( previous!.ToString(), current!.ToString(), StringComparison.Ordinal ) ) spurious++;
            if ( compared == 64 ) break;
        }

        // Fires only when at least 16 were compared and at least 80% matched: 16 of 20 triggers
        // it, 15 of 20 does not.
        if ( compared < 16 || spurious * 5 < compared * 4 ) return;

        var message =
            $"{typeof( T ).Name}: 一次读取有 {changed.Count} 条记录被判为变化, 抽查 {compared} 条里 {spurious} 条内容与旧值相同却不相等. " +
            "记录里多半有按引用比较的成员 (数组, List, ImmutableArray), 换成 EquatableArray 或提供 ValueComparer, 否则每次刷新界面都会整体重排.";

        Diagnostic?.Invoke( this, new KeyedStoreDiagnosticEventArgs( message ) );
    }

    /// <summary>
    /// Returns the keys whose pending list shrank; it iterates a copy, so entries can be removed
    /// inside the loop.
    /// </summary>
    private List<TKey> DropConfirmedEdits( long mark, HashSet<TKey>? scope ) {
        var dropped = new List<TKey>();

        foreach ( var (key, edits) in _pending.ToArray() ) {
            if ( scope is not null && !scope.Contains( key ) ) continue;

            // 读取开始之前已经落库的改动已经在结果里, 不用再叠.
            if ( edits.RemoveAll( pending => pending.PersistedAt is { } persistedAt && persistedAt <= mark ) == 0 ) continue;

            if ( edits.Count == 0 ) _pending.Remove( key );

            dropped.Add( key );
        }

        return dropped;
    }

    private void SetConfirmed( TKey key, T? value ) {
        // Removing an absent key, or setting a value equal to the current one, returns without a
        // Recompute.
        if ( value is null ) {
            if ( !_confirmed.Remove( key ) ) return;
        }
        else if ( _confirmed.TryGetValue( key, out var current ) && _valueComparer.Equals( current, value ) ) {
            return;
        }
        else _confirmed[key] = value;

        Recompute( key );
    }

    private void Recompute( TKey key ) {
        // The visible value is always the confirmed value with every pending change replayed in
        // order. A null result means the key is absent. A change is written for an existing
        // record, so on an absent key (never there, or deleted meanwhile) it is skipped.
        var next = _confirmed.GetValueOrDefault( key );

        if ( _pending.TryGetValue( key, out var edits ) ) {
            foreach ( var edit in edits ) {
                if ( next is not null ) next = edit.Change( next );
            }
        }

        // The first recompute of a cycle copies the published items into a builder.
        _visible ??= _published.Items.ToBuilder();

        var visible = _visible.GetValueOrDefault( key );
        // An unchanged visible value adds nothing to the batch.
        if ( visible is null ? next is null : next is not null && _valueComparer.Equals( visible, next ) ) return;

        if ( next is null ) _visible.Remove( key );
        else _visible[key] = next;

        // The first Previous of the cycle is kept. A to B to A within one cycle records (A, A),
        // which PublishStore filters out.
        if ( _batch.TryGetValue( key, out var previous ) ) _batch[key] = (previous.Previous, next);
        else {
            _batch[key] = (visible, next);
            _batchOrder.Add( key );
        }
    }

    private void Publish() {
        // The store snapshot goes out first, then drafts publish, then edits are marked applied,
        // so the applied signal follows the snapshot holding the edit.
        if ( _visible is not null ) PublishStore();

        foreach ( var draft in _drafts.ToArray() ) draft.PublishPending();

        if ( _appliedEdits.Count == 0 ) return;

        var edits = _appliedEdits.ToArray();
        _appliedEdits.Clear();

        foreach ( var edit in edits ) edit.SetApplied();
    }

    private void PublishStore() {
        if ( _visible is null ) return;

        var changes = new List<KeyChange<TKey, T>>( _batchOrder.Count );

        foreach ( var key in _batchOrder ) {
            var (previous, next) = _batch[key];

            // Only keys whose first and last values differ in the cycle are reported.
            if ( previous is null ? next is not null : next is null || !_valueComparer.Equals( previous, next ) ) {
                changes.Add( new KeyChange<TKey, T>( key, previous, next ) );
            }
        }

        _batch.Clear();
        _batchOrder.Clear();

        var items = _visible.ToImmutable();

        // 下一份的写用副本开始.
        _visible = null;

        if ( changes.Count == 0 ) return;

        // The version grows only when at least one key really changed.
        var snapshot = new KeyedSnapshot<TKey, T>( _published.Version + 1, items );
        Volatile.Write( ref _published, snapshot );

        foreach ( var observer in _observers.ToArray() ) {
            // An observer that throws is reported through Error, and the remaining observers are
            // still notified.
            try {
                observer.OnChanged( snapshot, changes );
            }
            catch ( Exception error ) {
                Error?.Invoke( this, new ListSourceErrorEventArgs( error ) );
            }
        }

        // Drafts are notified after observers, without the per-call exception guard.
        foreach ( var draft in _drafts.ToArray() ) {
            draft.OnStoreChanged( snapshot, changes );
        }
    }

    /// <summary>
    /// 排队中的局部改动.
    /// </summary>
    private sealed class PendingEdit( long id, Func<T?, T?> change ) {
        public long Id { get; } = id;
        public Func<T?, T?> Change { get; } = change;

        /// <summary>
        /// 落库时的序号; 不晚于它开始的刷新读不到这条改动, 之后开始的刷新读到了就可以丢掉.
        /// </summary>
        public long? PersistedAt { get; set; }
    }

    private sealed class Unsubscriber( Action dispose ) : IDisposable {
        /// <summary>
        /// Exchange clears the callback, so repeated or concurrent Dispose calls post the removal
        /// at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange( ref dispose!, null )?.Invoke();
    }
}
