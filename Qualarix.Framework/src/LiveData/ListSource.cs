/*
 * Base class for sources that edit their list on a SerialExecutor and publish it through a
 * ListFeed. Editor is created lazily from the published list. PublishPending, the executor's
 * callback, completes that editor, publishes any update, then runs the actions registered with
 * AfterPublish. The feed's demand changes are posted to the executor and passed to
 * OnDemandChanged.
 */
using Qualarix.Framework.Threading;

namespace Qualarix.Framework.LiveData;

public abstract class ListSource<T> : IAsyncDisposable
{
    private List<Action>? _afterPublish;
    private ListEditor<T>? _editor;

    protected ListSource()
    {
        Executor = new SerialExecutor(PublishPending, ReportError);
        Feed = new ListFeed<T>(() => Executor.Post(HandleDemand));
    }

    public ListFeed<T> Feed { get; }
    public SparseList<T> Current => Feed.Current;
    public event EventHandler<ListSourceErrorEventArgs>? Error;
    protected SerialExecutor Executor { get; }
    protected ListEditor<T> Editor => _editor ??= new ListEditor<T>(Feed.Current);
    /// <summary>
    /// Gives the in-progress list when an editor exists, otherwise the published one.
    /// </summary>
    protected SparseList<T> Working => _editor?.Current ?? Feed.Current;
    public ListSubscription<T> Subscribe(Action onAvailable) => Feed.Subscribe(onAvailable);
    public Task WhenIdleAsync() => Executor.WhenIdleAsync();
    public virtual ValueTask DisposeAsync() { GC.SuppressFinalize(this); return ValueTask.CompletedTask; }
    protected virtual void OnDemandChanged(ListDemand demand) { }
    protected void ReportError(Exception error) => Error?.Invoke(this, new ListSourceErrorEventArgs(error));
    protected void AfterPublish(Action action) { ArgumentNullException.ThrowIfNull(action); (_afterPublish ??= []).Add(action); }
    private void HandleDemand() => OnDemandChanged(Feed.Demand);
    private void PublishPending()
    {
        // Clearing the field first makes the next edit start a fresh editor from the newly
        // published list.
        var editor = _editor; _editor = null;
        if (editor?.Complete() is { } update) Feed.Publish(update);
        // Callbacks run even when nothing was published; the list is detached first, so any they
        // register wait for the next publish.
        if (_afterPublish is not { } callbacks) return;
        _afterPublish = null;
        foreach (var callback in callbacks) callback();
    }
}

public sealed class ListSourceErrorEventArgs(Exception error) : EventArgs
{
    public Exception Error { get; } = error;
}
