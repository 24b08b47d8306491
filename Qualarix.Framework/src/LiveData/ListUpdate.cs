/*
 * Pairs the list produced by a batch of edits with the ordered changes that led to it.
 */
namespace Qualarix.Framework.LiveData;

public sealed class ListUpdate<T>
{
    internal ListUpdate(SparseList<T> snapshot, IReadOnlyList<ListChange<T>> changes)
    {
        Snapshot = snapshot;
        Changes = changes;
    }
    public SparseList<T> Snapshot { get; }
    public IReadOnlyList<ListChange<T>> Changes { get; }
}
