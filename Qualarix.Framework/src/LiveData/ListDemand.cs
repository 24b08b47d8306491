using System;

namespace Qualarix.Framework.LiveData;

/// <summary>The item range a consumer currently requires from an observable list.</summary>
public readonly record struct ListDemand(int Start, int End)
{
    /// <summary>No demand for list items.</summary>
    public static ListDemand None { get; } = new(0, 0);

    /// <summary>True when no contiguous region is required.</summary>
    public bool IsEmpty => End <= Start;

    /// <summary>Exclusive end minus inclusive start.</summary>
    public int Count => Math.Max(0, End - Start);

    /// <summary>Union with another demand region.</summary>
    public ListDemand Union(ListDemand other)
    {
        // An empty side is skipped so its start and end never widen the result.
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        // Gaps are filled, so (0,10) with (20,30) gives (0,30).
        return new ListDemand(Math.Min(Start, other.Start), Math.Max(End, other.End));
    }
}
