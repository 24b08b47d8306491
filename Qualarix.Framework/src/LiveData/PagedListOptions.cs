namespace Qualarix.Framework.LiveData;

/// <summary>Options for virtual paged observable lists.</summary>
public sealed record PagedListOptions
{
    /// <summary>Items per page. Default 128.</summary>
    public int PageSize { get; init; } = 128;

    /// <summary>Extra pages beyond the current demand window. Default 1.</summary>
    public int PrefetchPages { get; init; } = 1;

    /// <summary>Maximum cached pages. Default 64.</summary>
    public int MaxLoadedPages { get; init; } = 64;

    /// <summary>Maximum concurrent page loads. Default 2.</summary>
    public int MaxConcurrentLoads { get; init; } = 2;
}
