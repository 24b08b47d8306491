/*
 * Builds a list from an asynchronous sequence of batches, pulling only as far as the consumer's
 * demand plus prefetch requires. Each Restart creates a Generation that owns a cancellation token
 * and a target that only grows. PumpAsync reads batches off the executor and posts Append, Swap
 * and Complete back onto it, and each of these ignores generations that are neither current nor
 * staging. A first load clears the list and appends directly. A reload over shown items buffers in
 * the background and replaces the list in one Reset.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks.Sources;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// 异步增长列表：由调用方提供分批 IAsyncEnumerable, 值源拉取并退订。可选 <see cref="StreamListOptions"/>
/// 控制首屏与预读批量。<see cref="Status"/> 随拉取状态变化。
/// </summary>
public sealed class StreamListSource<T> : ListSource<T>
{
    private readonly StreamListOptions _options;
    private Func<CancellationToken, IAsyncEnumerable<IReadOnlyList<T>>> _open;
    private Generation? _current;
    /// <summary>
    /// Holds a refresh that is collecting items off-screen; it is set only when the list already
    /// showed items, and is cleared by Swap or by its own failure.
    /// </summary>
    private Generation? _staging;
    private readonly ValueSource<StreamListStatus> _status = new(new StreamListStatus(StreamListState.Loading, null));
    private bool _disposed;

    public StreamListSource(Func<CancellationToken, IAsyncEnumerable<IReadOnlyList<T>>> open, StreamListOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(open);
        _open = open; _options = options ?? new StreamListOptions();
    }

    /// <summary>拉取状态: 初次加载前为 Loading</summary>
    public IValueSource<StreamListStatus> Status => _status;

    /// <summary>按当前需求开始拉取</summary>
    public void Start() => Restart(null);

    /// <summary>首拉取替换当前内容时清空旧内容；拉取刷新保留当前内容直到新结果完整接入。</summary>
    public void Restart(Func<CancellationToken, IAsyncEnumerable<IReadOnlyList<T>>>? open = null)
    {
        Executor.Post(() =>
        {
            if (_disposed)
                return;
            if (open != null)
                _open = open;
            _staging?.Cancel();
            // A refresh keeps the shown items only when there are some and a generation produced
            // them; otherwise the new generation becomes current at once.
            var keepCurrent = Working.Count > 0 && _current != null;
            // SwapAt records how many items are shown now, and the refresh replaces them only
            // after collecting at least that many; zero marks a generation that appends directly.
            var generation = new Generation(_open, keepCurrent ? Working.Count : 0);
            // The target is never below SwapAt, otherwise the pump could pause before it has
            // enough items to swap; e.g. 12 shown with InitialCount 20 gives max(20, 12) = 20.
            generation.Raise(Math.Max(Target(Feed.Demand), generation.SwapAt));
            if (keepCurrent)
                _staging = generation;
            else
            {
                _current?.Cancel();
                _current = generation;
                if (Working.Count > 0)
                    Editor.Reset(SparseList<T>.Empty);
            }
            _status.Set(new StreamListStatus(StreamListState.Loading, null));
            // The pump is not awaited; its outcome reaches the list only through the posted
            // Append, Swap and Complete calls.
            _ = PumpAsync(generation);
        });
    }

    public override ValueTask DisposeAsync()
    {
        // Disposal is posted so it is ordered with pending Restart work, which checks _disposed
        // and then starts nothing.
        Executor.Post(() =>
        {
            _disposed = true;
            _current?.Cancel();
            _staging?.Cancel();
        });
        return base.DisposeAsync();
    }

    protected override void OnDemandChanged(ListDemand demand)
    {
        var target = Target(demand);
        _current?.Raise(target);
        // Both generations see demand increases; Raise ignores values at or below its current
        // target.
        _staging?.Raise(Math.Max(target, _staging.SwapAt));
    }

    /// <summary>
    /// Example: InitialCount 20, Prefetch 10; empty demand gives 20, and demand ending at 35 gives
    /// max(20, 45) = 45.
    /// </summary>
    private int Target(ListDemand demand) =>
        Math.Max(_options.InitialCount, demand.IsEmpty ? 0 : demand.End + _options.Prefetch);

    private async Task PumpAsync(Generation generation)
    {
        var token = generation.Token;
        var staged = SparseList<T>.Empty;
        // A nonzero SwapAt means this pump buffers into staged instead of appending.
        var staging = generation.SwapAt > 0;
        try
        {
            var enumerator = generation.Open(token).GetAsyncEnumerator(token);
            await using var _ = enumerator.ConfigureAwait(false);
            var loaded = 0;
            while (true)
            {
                // 需求水位只控制"是否继续向上游拉"; 达到目标后在此等待,
                // 直到需求提高或本次拉取被取消。
                await generation.WaitForTargetAsync(loaded).ConfigureAwait(false);
                if (!await enumerator.MoveNextAsync().ConfigureAwait(false))
                    break;
                var batch = enumerator.Current;
                // Empty batches are skipped without counting toward loaded.
                if (batch.Count == 0)
                    continue;
                loaded += batch.Count;
                if (!staging)
                    Executor.Post(() => Append(generation, batch));
                else
                {
                    staged = staged.AddRange(batch);
                    // Once the buffer reaches SwapAt it goes to Swap, and later batches take the
                    // Append path, which applies them only while this generation is current.
                    if (staged.Count >= generation.SwapAt)
                    {
                        var ready = staged;
                        Executor.Post(() => Swap(generation, ready));
                        staging = false;
                    }
                }
            }
            // If the source ends before reaching SwapAt, the shorter result still replaces the
            // list, e.g. 5 fetched items replace 12 shown ones.
            if (staging)
            {
                var ready = staged;
                Executor.Post(() => Swap(generation, ready));
            }
            Executor.Post(() => Complete(generation, null));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // An OperationCanceledException not caused by this generation's token also lands here
            // and is reported like any other failure.
            Executor.Post(() => Complete(generation, error));
        }
    }

    private void Append(Generation generation, IReadOnlyList<T> batch)
    {
        // Batches from a generation that was replaced, or is still staging, are dropped.
        if (!ReferenceEquals(generation, _current))
            return;
        Editor.AddRange(batch);
    }

    private void Swap(Generation generation, SparseList<T> content)
    {
        // A staging generation superseded by a newer Restart no longer matches, so its content is
        // discarded.
        if (!ReferenceEquals(generation, _staging))
            return;
        _current?.Cancel();
        _current = generation;
        _staging = null;
        Editor.Reset(content);
    }

    private void Complete(Generation generation, Exception? error)
    {
        if (!ReferenceEquals(generation, _current) && !ReferenceEquals(generation, _staging))
            return;
        if (error != null)
        {
            ReportError(error);
            // A failed refresh is dropped so the shown items stay, and the status below can move
            // to Failed.
            if (ReferenceEquals(generation, _staging))
                _staging = null;
        }
        // While a refresh is still staging, the current generation's completion does not set the
        // status. This keeps Complete from showing during a pending refresh.
        if (_staging == null)
            _status.Set(new StreamListStatus(error == null ? StreamListState.Complete : StreamListState.Failed, error));
    }

    /// <summary>
    /// Holds one pull's cancellation and a demand target that only grows; the pump waits on a
    /// shared TaskCompletionSource that Raise completes and Cancel cancels.
    /// </summary>
    private sealed class Generation
    {
        private readonly CancellationTokenSource _cancellation = new();
        private readonly Lock _gate = new();
        private int _target;
        private TaskCompletionSource? _waiter;

        public Generation(Func<CancellationToken, IAsyncEnumerable<IReadOnlyList<T>>> open, int swapAt)
        {
            Open = open;
            SwapAt = swapAt;
        }

        public Func<CancellationToken, IAsyncEnumerable<IReadOnlyList<T>>> Open { get; }
        public int SwapAt { get; }
        public CancellationToken Token => _cancellation.Token;

        public void Raise(int target)
        {
            TaskCompletionSource? waiter;
            lock (_gate)
            {
                if (target <= _target)
                    return;
                _target = target;
                waiter = _waiter;
                _waiter = null;
            }
            // The waiter is completed outside the lock, and RunContinuationsAsynchronously keeps
            // the pump's continuation off the caller's thread.
            waiter?.TrySetResult();
        }

        public void Cancel()
        {
            _cancellation.Cancel();
            TaskCompletionSource? waiter;
            lock (_gate)
            {
                waiter = _waiter;
                _waiter = null;
            }
            // A cancelled waiter makes the awaiting pump throw an OperationCanceledException while
            // its token is cancelled, which PumpAsync treats as a quiet stop.
            waiter?.TrySetCanceled(_cancellation.Token);
        }

        public async Task WaitForTargetAsync(int loaded)
        {
            while (true)
            {
                Task waiting;
                lock (_gate)
                {
                    // Checked under the lock, so a racing Cancel is either seen here or finds the
                    // waiter to cancel.
                    _cancellation.Token.ThrowIfCancellationRequested();
                    // Pulling continues while fewer items than the target are loaded; e.g. loaded
                    // 15 with target 20 continues, and loaded 20 waits.
                    if (loaded < _target)
                        return;
                    // One waiter is shared by repeated waits and replaced only after Raise or
                    // Cancel takes it.
                    _waiter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    waiting = _waiter.Task;
                }
                await waiting.ConfigureAwait(false);
            }
        }
    }
}
