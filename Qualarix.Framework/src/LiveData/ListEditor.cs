/*
 * Accumulates edits to a SparseList as changes, each holding the list before and after it. Every
 * edit replaces Current with the list that the SparseList operation returns. Once Reset is called
 * or more than maxChanges are recorded, the log collapses: later edits only update Current, and
 * Complete reports one Reset change from the starting list to Current. Complete returns null when
 * nothing was edited.
 */
namespace Qualarix.Framework.LiveData;

public sealed class ListEditor<T>
{
    public const int DefaultMaxChanges = 1024;
    private readonly int _maxChanges;
    private readonly List<ListChange<T>> _changes = [];
    private readonly SparseList<T> _start;
    /// <summary>
    /// Never cleared once set, so edits after a collapse go unrecorded.
    /// </summary>
    private bool _collapsed;

    public ListEditor(SparseList<T> start, int maxChanges = DefaultMaxChanges)
    {
        ArgumentNullException.ThrowIfNull(start);
        _start = start;
        _maxChanges = maxChanges;
        Current = start;
    }
    public SparseList<T> Current { get; private set; }
    /// <summary>
    /// True after Reset even if the new list equals the old one.
    /// </summary>
    public bool HasChanges => _collapsed || _changes.Count > 0;

    public void Insert(int index, T value) => InsertRange(index, [value]);
    public void InsertRange(int index, IReadOnlyList<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Empty inserts, removals and range updates are skipped so that no zero-count change is
        // logged; Set always records.
        if (values.Count == 0) return;
        Record(ListChangeKind.Insert, index, values.Count, index, Current.InsertRange(index, values));
    }
    public void InsertUnloaded(int index, int count)
    {
        if (count == 0) return;
        Record(ListChangeKind.Insert, index, count, index, Current.InsertUnloaded(index, count));
    }
    public void Add(T value) => InsertRange(Current.Count, [value]);
    public void AddRange(IReadOnlyList<T> values) => InsertRange(Current.Count, values);
    public void AddUnloaded(int count) => InsertUnloaded(Current.Count, count);
    public void RemoveAt(int index) => RemoveRange(index, 1);
    public void RemoveRange(int index, int count)
    {
        if (count == 0) return;
        Record(ListChangeKind.Remove, index, count, index, Current.RemoveRange(index, count));
    }
    public void Set(int index, T value) => Record(ListChangeKind.Update, index, 1, index, Current.SetItem(index, value));
    public void SetRange(int index, IReadOnlyList<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count == 0) return;
        Record(ListChangeKind.Update, index, values.Count, index, Current.SetRange(index, values));
    }
    public void Unload(int index, int count)
    {
        if (count == 0) return;
        Record(ListChangeKind.Update, index, count, index, Current.Unload(index, count));
    }
    public void Move(int oldIndex, int newIndex)
    {
        if (oldIndex == newIndex) return;
        // Recorded with count 1, with newIndex holding the destination.
        Record(ListChangeKind.Move, oldIndex, 1, newIndex, Current.Move(oldIndex, newIndex));
    }
    public void Reset(SparseList<T> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _collapsed = true; _changes.Clear(); Current = snapshot;
    }

    internal ListUpdate<T>? Complete()
    {
        if (!HasChanges) return null;
        // A collapsed log spans from _start rather than from the list at the moment of collapse,
        // so it replaces the whole batch.
        return _collapsed ? new ListUpdate<T>(Current,
            [new ListChange<T>(ListChangeKind.Reset, 0, Current.Count, 0, _start, Current)])
            : new ListUpdate<T>(Current, _changes.ToArray());
    }

    private void Record(ListChangeKind kind, int index, int count, int newIndex, SparseList<T> after)
    {
        if (!_collapsed)
        {
            _changes.Add(new ListChange<T>(kind, index, count, newIndex, Current, after));
            // Exceeding the limit drops the whole log; with the default 1024, the 1025th change
            // collapses it.
            if (_changes.Count > _maxChanges) { _collapsed = true; _changes.Clear(); }
        }
        Current = after;
    }
}
