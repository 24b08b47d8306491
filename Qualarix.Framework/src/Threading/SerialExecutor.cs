namespace Qualarix.Framework.Threading;

/// <summary>
/// One logical thread: posted work runs one item at a time, in posting order, on the thread pool.
/// Each time the queue drains, the idle callback runs, so sources publish their pending edits once
/// per burst of work.
/// </summary>
public sealed class SerialExecutor
{
    private readonly Action _onIdle;
    private readonly Action<Exception> _onError;
    private readonly Lock _gate = new();
    private readonly Queue<Action> _queue = new();
    private bool _running;
    private TaskCompletionSource? _idle;

    public SerialExecutor(Action onIdle, Action<Exception> onError)
    {
        ArgumentNullException.ThrowIfNull(onIdle);
        ArgumentNullException.ThrowIfNull(onError);
        _onIdle = onIdle;
        _onError = onError;
    }

    /// <summary>
    /// Safe from any thread, including from work already running here; the work never runs inline.
    /// </summary>
    public void Post(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (_gate)
        {
            _queue.Enqueue(work);
            // A running drain picks the work up itself, so only an idle executor is started.
            if (_running) return;
            _running = true;
        }
        ThreadPool.QueueUserWorkItem(static executor => executor.Drain(), this, preferLocal: false);
    }

    /// <summary>
    /// Runs the work here and carries its result or exception back through the task.
    /// </summary>
    public Task<TResult> InvokeAsync<TResult>(Func<TResult> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var completion = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                completion.TrySetResult(work());
            }
            catch (Exception error)
            {
                completion.TrySetException(error);
            }
        });
        return completion.Task;
    }

    public Task InvokeAsync(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return InvokeAsync(() => { work(); return true; });
    }

    /// <summary>
    /// Completes once the queue is empty and the idle callback has run after the last work, so
    /// awaiting callers see what that work published.
    /// </summary>
    public Task WhenIdleAsync()
    {
        lock (_gate)
        {
            if (!_running) return Task.CompletedTask;
            return (_idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
    }

    private void Drain()
    {
        while (true)
        {
            Action? work;
            lock (_gate)
                _queue.TryDequeue(out work);
            if (work is not null)
            {
                Run(work);
                continue;
            }

            Run(_onIdle);
            TaskCompletionSource? idle;
            lock (_gate)
            {
                // Work posted meanwhile, also by the idle callback itself, keeps this drain going.
                if (_queue.Count > 0) continue;
                _running = false;
                idle = _idle;
                _idle = null;
            }
            idle?.TrySetResult();
            return;
        }
    }

    private void Run(Action work)
    {
        try
        {
            work();
        }
        catch (Exception error)
        {
            _onError(error);
        }
    }
}
