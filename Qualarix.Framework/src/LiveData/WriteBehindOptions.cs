namespace Qualarix.Framework.LiveData;

/// <summary>Tunable policy for <see cref="WriteBehind{TOp}"/>. Defaults are safe for normal use;
/// every value is a performance/strategy dial, NOT an obligation to set.</summary>
public sealed record WriteBehindOptions<TOp>
{
  /// <summary>Drain once an initial quiet window of this length passes. Default <see cref="TimeSpan.Zero"/>:
  /// a write begins syncing as soon as the writer task is free — the batch window is purely the time spent
  /// syncing the previous batch, with NO added latency, so 1:1 / single-writer use pays no excess. Set >0
  /// to deliberately gather a larger batch (N:1 throughput) at the cost of per-write latency.</summary>
  public TimeSpan Delay { get; init; } = TimeSpan.Zero;

  /// <summary>Hard upper bound on how long a batch may keep coalescing from its first op (bounded
  /// staleness). Default 2 s.</summary>
  public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(2);

  /// <summary>Close the batch as soon as it reaches this many ops. Default 1024.</summary>
  public int MaxBatch { get; init; } = 1024;

  /// <summary>Optional extra logical coalescing over the raw batch — applied to the collected ops before the
  /// sink sees them. <see langword="null"/> (default) = no coalescing (the sink receives the ops as issued);
  /// the consumer keeps full backing control by supplying this instead of letting the channel decide. The
  /// channel invokes it once per batch with that batch's ops (in issue order) and hands the returned ops —
  /// in the returned order — to the sink as a single
  /// sink call. Domain logic is the consumer's: e.g. keep only the latest value per file, keep only the
  /// final state per add/remove pair, or drop an add for a value removed later in the batch. Both sides are
  /// <c>IReadOnlyList&lt;TOp&gt;</c>, so the function may return its input unchanged (no filtering), a
  /// filtered/reordered subset, or even synthesized ops.</summary>
  public Func<IReadOnlyList<TOp>, IReadOnlyList<TOp>>? Coalesce { get; init; }
}
