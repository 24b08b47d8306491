using System;
using System.Threading;
using System.Threading.Tasks;

namespace Qualarix.Framework.Threading;

/// <summary>
/// 队列中的一个工作项。
/// </summary>
public sealed class LatestWinsWorkItem<T>
{
    private readonly TaskCompletionSource<object?> _completionSource;

    internal LatestWinsWorkItem(
        T data,
        TimeSpan? supersedeCurrentAfter,
        LatestWinsSupersessionPolicy? whenThisItemIsSuperseded)
    {
        Data = data;
        SupersedeCurrentAfter = supersedeCurrentAfter;
        WhenThisItemIsSuperseded = whenThisItemIsSuperseded;
        // Continuations run asynchronously so callers awaiting Completion never run on the worker
        // loop's thread inside SetCompleted.
        _completionSource = new TaskCompletionSource<object?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// 工作项数据。
    /// </summary>
    public T Data { get; }

    /// <summary>
    /// Optional wait period after which the currently executing item is canceled once this item is waiting.
    /// </summary>
    internal TimeSpan? SupersedeCurrentAfter { get; }

    /// <summary>
    /// Optional policy applied when this item, while executing, is superseded by a waiting item.
    /// </summary>
    internal LatestWinsSupersessionPolicy? WhenThisItemIsSuperseded { get; }

    /// <summary>
    /// 可等待完成。被取消、被取代或处理抛出异常时行为与普通 Task 相同。
    /// </summary>
    public Task Completion => _completionSource.Task;

    internal void SetCompleted()
    {
        // The TrySet calls ignore a second completion, so an item already cancelled elsewhere
        // keeps its first result.
        _completionSource.TrySetResult(null);
    }

    internal void SetCanceled()
    {
        _completionSource.TrySetCanceled();
    }

    internal void SetCanceled(CancellationToken cancellationToken)
    {
        _completionSource.TrySetCanceled(cancellationToken);
    }

    internal void SetFaulted(Exception exception)
    {
        _completionSource.TrySetException(exception);
    }
}
