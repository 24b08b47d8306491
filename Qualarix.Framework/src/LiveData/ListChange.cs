using System;

namespace Qualarix.Framework.LiveData;

/// <summary>Describes how an observable list changed.</summary>
public readonly record struct ListChange<T>(
    ListChangeKind Kind,
    int Index,
    int Count,
    int NewIndex,
    SparseList<T> Before,
    SparseList<T> After);
