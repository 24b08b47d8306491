namespace Qualarix.Framework.LiveData;

/// <summary>
/// A single background writer: operations gather into batches under <see cref="WriteBehindOptions{TOp}"/>
/// and each batch reaches the sink in one call. The operations of one enqueue are never split
/// across batches, because the write system stores each edit atomically.
/// </summary>
internal sealed class WriteBehind<TOp> : IAsyncDisposable
{
    private readonly Func<IReadOnlyList<TOp>, CancellationToken, Task> _sink;
    private readonly WriteBehindOptions<TOp> _options;
    private readonly Lock _gate = new();
    private readonly Queue<Entry> _queue = new();
    private readonly Task _writer;
    private TaskCompletionSource _wake = NewSignal();
    private Task _last = Task.CompletedTask;
    private int _queuedOps;
    private long _enqueued, _taken, _flushTo;
    private DateTime _lastArrival;
    private bool _closed;

    public WriteBehind(Func<IReadOnlyList<TOp>, CancellationToken, Task> sink, WriteBehindOptions<TOp>? options)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _options = options ?? new WriteBehindOptions<TOp>();
        _writer = Task.Run(RunAsync);
    }

    /// <summary>
    /// Completes when the batch holding these operations was written, faults with the sink's error,
    /// and ends canceled when the writer was already disposed.
    /// </summary>
    public Task EnqueueAsync(IReadOnlyList<TOp> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        var entry = new Entry(operations);
        lock (_gate)
        {
            if (_closed) return Task.FromCanceled(new CancellationToken(true));
            _queue.Enqueue(entry);
            _queuedOps += operations.Count;
            _enqueued++;
            _lastArrival = DateTime.UtcNow;
            _last = entry.Done.Task;
        }
        Wake();
        return entry.Done.Task;
    }

    /// <summary>
    /// Writes what is queued without waiting out the delay, and completes once everything enqueued
    /// before the call was written or failed. Failures reach the callers of EnqueueAsync only.
    /// </summary>
    public async Task FlushAsync()
    {
        Task last;
        lock (_gate)
        {
            last = _last;
            _flushTo = _enqueued;
        }
        Wake();
        await last.ContinueWith(static _ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses new operations and writes the queued ones at once before the writer stops, so
    /// disposing loses no accepted edit.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
            _closed = true;
        Wake();
        await _writer.ConfigureAwait(false);
    }

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void Wake()
    {
        TaskCompletionSource wake;
        lock (_gate)
            wake = _wake;
        wake.TrySetResult();
    }

    private async Task RunAsync()
    {
        while (true)
        {
            DateTime? firstSeen = null;
            // Gathers until the quiet window after the latest operation passes, MaxDelay from the
            // first one runs out, the batch is full, or a flush or dispose asks for it now.
            while (true)
            {
                Task wake;
                TimeSpan wait;
                lock (_gate)
                {
                    if (_wake.Task.IsCompleted) _wake = NewSignal();
                    wake = _wake.Task;
                    if (_queue.Count == 0)
                    {
                        if (_closed) return;
                        wait = Timeout.InfiniteTimeSpan;
                    }
                    else
                    {
                        var now = DateTime.UtcNow;
                        firstSeen ??= now;
                        if (_closed || _taken < _flushTo || _queuedOps >= _options.MaxBatch) break;
                        var due = Min(_lastArrival + _options.Delay, firstSeen.Value + _options.MaxDelay);
                        if (due <= now) break;
                        wait = due - now;
                    }
                }
                if (wait == Timeout.InfiniteTimeSpan) await wake.ConfigureAwait(false);
                else await Task.WhenAny(wake, Task.Delay(wait)).ConfigureAwait(false);
            }

            await WriteBatchAsync(TakeBatch()).ConfigureAwait(false);
        }
    }

    private List<Entry> TakeBatch()
    {
        var batch = new List<Entry>();
        var count = 0;
        lock (_gate)
        {
            // Whole entries only; the first one is always taken, even past MaxBatch on its own.
            while (_queue.TryPeek(out var entry) && (batch.Count == 0 || count + entry.Operations.Count <= _options.MaxBatch))
            {
                _queue.Dequeue();
                batch.Add(entry);
                count += entry.Operations.Count;
                _queuedOps -= entry.Operations.Count;
                _taken++;
            }
        }
        return batch;
    }

    private async Task WriteBatchAsync(List<Entry> batch)
    {
        try
        {
            IReadOnlyList<TOp> operations = [.. batch.SelectMany(entry => entry.Operations)];
            if (_options.Coalesce is { } coalesce) operations = coalesce(operations);
            // Disposing drains instead of canceling, so a started write always runs to its end.
            await _sink(operations, CancellationToken.None).ConfigureAwait(false);
            foreach (var entry in batch) entry.Done.TrySetResult();
        }
        catch (Exception error)
        {
            foreach (var entry in batch) entry.Done.TrySetException(error);
        }
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    private sealed class Entry(IReadOnlyList<TOp> operations)
    {
        public IReadOnlyList<TOp> Operations { get; } = operations;
        public TaskCompletionSource Done { get; } = NewSignal();
    }
}
