/*
 * Each policy is one optional delay. A null delay, which both the default value and FinishCurrent
 * hold, lets the old operation finish. A non-negative delay requests cancellation and then waits
 * up to that long.
 */
namespace Qualarix.Framework.Threading;

/// <summary>
/// 描述拥有者应如何处理一个已进入处理流程的旧操作。
/// </summary>
/// <remarks>
/// 取消旧操作只会请求终止，并不能证明旧操作已经停止。
/// 对可能改变外部状态的操作，必须使用幂等、版本化的提交或未完成记录协议；
/// 否则取消错过窗口、旧操作快速完成或最终落盘再回调时，仍可能错误保存旧状态。
/// </remarks>
public readonly record struct LatestWinsSupersessionPolicy : IEquatable<LatestWinsSupersessionPolicy> {
    /// <summary>
    /// 旧操作继续运行，直到自行回到可退避状态，再安装新操作。
    /// </summary>
    public static LatestWinsSupersessionPolicy FinishCurrent { get; } = new();

    // null 表示不取消；TimeSpan.Zero 表示立即取消。
    private readonly TimeSpan? cancellationDelay;

    private LatestWinsSupersessionPolicy(TimeSpan? cancellationDelay) {
        this.cancellationDelay = cancellationDelay;
    }

    /// <summary>
    /// Record equality compares only this field, so CancelAfter(TimeSpan.Zero) is not equal to
    /// FinishCurrent.
    /// </summary>
    internal TimeSpan? CancellationDelay => cancellationDelay;

    /// <summary>
    /// 请求旧操作取消，并等待指定宽限期后再安装新操作。
    /// 该调用不会强停线程，也不能单独保证旧操作已退出。
    /// </summary>
    /// <param name="delay">取消后等待旧操作退出的最长时间。</param>
    public static LatestWinsSupersessionPolicy CancelAfter(TimeSpan delay) {
        // Negative delays are rejected here, so the private constructor only ever receives a
        // non-negative delay.
        return delay < TimeSpan.Zero
            ? throw new ArgumentOutOfRangeException(nameof(delay), delay, "取消宽限期不能为负数。")
            : new LatestWinsSupersessionPolicy(delay);
    }
}
