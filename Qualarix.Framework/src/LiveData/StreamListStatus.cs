using System.Collections.Immutable;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// Operational status used by stream-backed collections.
/// </summary>
/// <param name="State">Current operational state.</param>
/// <param name="Error">Current error if the collection is faulted.</param>
public sealed record StreamListStatus(StreamListState State, Exception? Error = null);

/// <summary>
/// Configuration options for stream-backed collections.
/// </summary>
public sealed record StreamListOptions
{
    /// <summary>
    /// Gets maximum number of items to request on each initial/refresh sync call.
    /// </summary>
    public int InitialCount { get; init; } = 200;

    /// <summary>
    /// Gets number of additional background prefetch items to request after initial load completes.
    /// </summary>
    public int Prefetch { get; init; } = 600;
}
