using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Qualarix.Framework;
using Qualarix.Framework.LiveData;

namespace Qualarix.UI.LiveData;

/// <summary>
/// A keyed, ordered list of rows for an ItemsControl or DataGrid. Set may be called from any
/// thread: the rows are keyed and sorted in the Framework's store and view off the UI thread, and
/// only the resulting changes reach Items, once per frame. A row keeps its LiveRow while its key
/// stays, so selection and focus survive updates.
/// </summary>
public sealed class KeyedList<T> : IUIFrameWork, IDisposable
    where T : class
{
    private readonly Func<T, string> _key;
    private readonly IComparer<T> _order;
    // No persistence: the store only keys and diffs what Set hands it.
    private readonly KeyedStore<string, T, object> _store;
    private readonly KeyedView<string, T> _view;
    private readonly ListSubscription<T> _subscription;
    private readonly UIFrameScheduler _scheduler;
    private readonly BatchObservableCollection<LiveRow<string, T>> _rows = [];
    private readonly List<DataGrid> _grids = [];
    private bool _disposed;

    /// <summary>
    /// Binds to the constructing thread's dispatcher, which must be the UI thread of the
    /// controls showing Items.
    /// </summary>
    public KeyedList(Func<T, string> key, IComparer<T> order)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(order);

        _key = key;
        _order = order;
        _store = new KeyedStore<string, T, object>(key);
        _view = new KeyedView<string, T>(_store, key, order);
        _scheduler = UIFrameScheduler.For(Dispatcher.CurrentDispatcher);
        // The callback only queues this list; the changes are taken in Run on the UI thread.
        _subscription = _view.Subscribe(() => _scheduler.Schedule(this));
        Items = new LiveRows(_rows, _subscription);
        Insert(_subscription.Initial, 0, _subscription.Initial.Count);
    }

    public ReadOnlyObservableCollection<LiveRow<string, T>> Items { get; }

    /// <summary>
    /// Replaces the whole content. Rows are matched by key, and only added, removed, changed or
    /// moved rows are touched.
    /// </summary>
    public void Set(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // The caller does not wait for the rows, which arrive with the next frame. A failed load
        // ends only the task discarded here, so the rows stay as they were.
        _ = _store.LoadAsync(items);
    }

    /// <summary>
    /// Shows T's text and number properties as the grid's columns, unless the grid defines its
    /// own, and sorts by a column when its header is clicked. Rows are LiveRow wrappers, so
    /// generated columns would show Key, Value and IsLoaded instead.
    /// </summary>
    public void SortBy(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);

        if (grid.AutoGenerateColumns)
        {
            grid.AutoGenerateColumns = false;
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Key only identifies a row; other types (times, records) have a text property
                // beside them that is shown instead.
                if (property.Name == nameof(LiveRow<string, T>.Key) ||
                    !(property.PropertyType == typeof(string) || property.PropertyType.IsPrimitive))
                {
                    continue;
                }

                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = property.Name,
                    Binding = new Binding(nameof(LiveRow<string, T>.Value) + "." + property.Name),
                    SortMemberPath = property.Name,
                });
            }
        }

        grid.Sorting += OnSorting;
        _grids.Add(grid);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var grid in _grids)
        {
            grid.Sorting -= OnSorting;
        }

        // Disposing the subscription drops queued changes, so a Run already scheduled finds
        // nothing. The store has no writer, so there is nothing of it left to release.
        _subscription.Dispose();
        _ = _view.DisposeAsync();
    }

    /// <summary>
    /// The sort happens in the view, off the UI thread, rather than in the grid's collection
    /// view, so rows arriving later land in the chosen order. Equal values keep the list's own
    /// order.
    /// </summary>
    private void OnSorting(object sender, DataGridSortingEventArgs e)
    {
        var property = typeof(T).GetProperty(e.Column.SortMemberPath ?? string.Empty);
        if (property is null)
        {
            return;
        }

        e.Handled = true;
        var direction = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        foreach (var column in ((DataGrid)sender).Columns)
        {
            column.SortDirection = null;
        }

        e.Column.SortDirection = direction;
        int sign = direction == ListSortDirection.Ascending ? 1 : -1;
        _view.SetOrder(Comparer<T>.Create((a, b) =>
        {
            int result = Comparer.Default.Compare(property.GetValue(a), property.GetValue(b));
            return result != 0 ? sign * result : _order.Compare(a, b);
        }));
    }

    bool IUIFrameWork.Run(long deadline)
    {
        // Batches are taken until the frame's budget is spent. True asks for another pass, which
        // takes whatever arrived after the last batch.
        do
        {
            if (!_subscription.TryTake(out var changes))
            {
                return false;
            }

            foreach (var change in changes)
            {
                Apply(change);
            }
        }
        while (Stopwatch.GetTimestamp() < deadline);

        return true;
    }

    private void Apply(ListChange<T> change)
    {
        switch (change.Kind)
        {
            case ListChangeKind.Insert:
                Insert(change.After, change.Index, change.Count);
                break;
            case ListChangeKind.Remove:
                for (var i = 0; i < change.Count; i++)
                {
                    _rows.RemoveAt(change.Index);
                }

                break;
            case ListChangeKind.Update:
                for (var i = change.Index; i < change.Index + change.Count; i++)
                {
                    Update(_rows[i], change.After, i);
                }

                break;
            case ListChangeKind.Move:
                _rows.Move(change.Index, change.NewIndex);
                break;
            case ListChangeKind.Reset:
                Reset(change.After);
                break;
        }
    }

    private void Insert(SparseList<T> list, int index, int count)
    {
        for (var i = index; i < index + count; i++)
        {
            _rows.Insert(i, list.TryGetValue(i, out var value) ? new LiveRow<string, T>(_key(value), value) : new LiveRow<string, T>());
        }
    }

    /// <summary>
    /// An unloaded entry becomes a placeholder row.
    /// </summary>
    private void Update(LiveRow<string, T> row, SparseList<T> list, int index)
    {
        if (!list.TryGetValue(index, out var value))
        {
            _rows[index] = new LiveRow<string, T>();
        }
        else if (row.IsLoaded && row.Key == _key(value))
        {
            row.SetValue(value);
        }
        else
        {
            row.Load(_key(value), value);
        }
    }

    /// <summary>
    /// Rows whose key is still present are reused, and the refill is announced as one Reset.
    /// A selector keeps the selected rows that are still in the list after a Reset.
    /// </summary>
    private void Reset(SparseList<T> list)
    {
        var byKey = new Dictionary<string, LiveRow<string, T>>(StringComparer.Ordinal);
        foreach (var row in _rows)
        {
            if (row.IsLoaded)
            {
                byKey.TryAdd(row.Key, row);
            }
        }

        using (_rows.DeferNotifications())
        {
            _rows.Clear();
            for (var i = 0; i < list.Count; i++)
            {
                if (!list.TryGetValue(i, out var value))
                {
                    _rows.Add(new LiveRow<string, T>());
                }
                else if (byKey.Remove(_key(value), out var row))
                {
                    row.SetValue(value);
                    _rows.Add(row);
                }
                else
                {
                    _rows.Add(new LiveRow<string, T>(_key(value), value));
                }
            }
        }
    }

    /// <summary>
    /// Items is what controls get as ItemsSource, so it is Items that LiveListViewport finds as
    /// the ILiveList; the visible range becomes the subscription's demand.
    /// </summary>
    private sealed class LiveRows(ObservableCollection<LiveRow<string, T>> rows, ListSubscription<T> subscription)
        : ReadOnlyObservableCollection<LiveRow<string, T>>(rows), ILiveList
    {
        public void ReportViewport(int first, int count) =>
            subscription.Request(new ListDemand(first, first + count));
    }
}
