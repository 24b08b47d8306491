/*
 * Shows a tree of ITreeListNode objects as a flat, virtualized list. The visible nodes are kept in
 * depth-first order in an owned row collection that serves as the ItemsSource, and each visible
 * node maps to a VisibleNode holding its depth and, while expanded, the child collection it is
 * listening to. Because rows are depth-first, a node's descendants are the contiguous rows after
 * it with a greater level, which CountDescendants, Close, RemoveSubtrees and RowIndexForChild all
 * rely on. Changes to Roots, to observed child collections, and to a node's IsExpanded or Children
 * become row insertions and removals, and large changes are batched into a single Reset.
 * Containers get their depth through the read-only attached Level property, and the arrow and
 * plus/minus keys expand, collapse or move focus along the tree.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Qualarix.Design.Controls;

public class TreeListView : ListView
{
    /// <summary>
    /// Setting Roots rebuilds every row; the value may be any IEnumerable, and only its
    /// ITreeListNode items become rows.
    /// </summary>
    public static readonly DependencyProperty RootsProperty =
        DependencyProperty.Register(
            nameof(Roots),
            typeof(IEnumerable),
            typeof(TreeListView),
            new PropertyMetadata(null, (d, e) =>
                ((TreeListView)d).OnRootsChanged(
                    e.OldValue as IEnumerable,
                    e.NewValue as IEnumerable)));

    /// <summary>
    /// Depth of the row a container shows, 0 for roots; only this control sets it, when a container
    /// is prepared.
    /// </summary>
    private static readonly DependencyPropertyKey LevelPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "Level",
            typeof(int),
            typeof(TreeListView),
            new FrameworkPropertyMetadata(0));

    public static readonly DependencyProperty LevelProperty =
        LevelPropertyKey.DependencyProperty;

    /// <summary>
    /// Above this many rows or children, a change is applied inside a Bulk scope, so the list sees
    /// one Reset instead of one event per row.
    /// </summary>
    private const int BulkThreshold = 64;

    /// <summary>
    /// Maps an observed child collection, by reference, to the node that owns it, so
    /// OnChildrenChanged can find the parent of a changed collection.
    /// </summary>
    private readonly Dictionary<object, ITreeListNode> _observedChildren =
        new(ReferenceEqualityComparer.Instance);
    private readonly RowCollection _rows = new();
    /// <summary>
    /// Holds exactly the nodes that currently have a row, keyed by reference; every event handler
    /// ignores a node that is missing here.
    /// </summary>
    private readonly Dictionary<ITreeListNode, VisibleNode> _visible =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The Roots collection currently subscribed to, used to ignore collection events from an
    /// earlier Roots value.
    /// </summary>
    private IEnumerable? _observedRoots;

    static TreeListView()
    {
        // Defaults to extended selection and recycling virtualization, so containers are reused
        // for different rows and must have their Level reset each time.
        ListBox.SelectionModeProperty.OverrideMetadata(
            typeof(TreeListView),
            new FrameworkPropertyMetadata(SelectionMode.Extended));
        VirtualizingPanel.IsVirtualizingProperty.OverrideMetadata(
            typeof(TreeListView),
            new FrameworkPropertyMetadata(true));
        VirtualizingPanel.VirtualizationModeProperty.OverrideMetadata(
            typeof(TreeListView),
            new FrameworkPropertyMetadata(VirtualizationMode.Recycling));
    }

    public TreeListView()
    {
        // Assigned once here; OnItemsSourceChanged rejects any other source.
        base.ItemsSource = _rows;
    }

    public IEnumerable Roots
    {
        get => (IEnumerable)GetValue(RootsProperty);
        set => SetValue(RootsProperty, value);
    }

    public static int GetLevel(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (int)element.GetValue(LevelProperty);
    }

    /// <summary>
    /// Reports a depth only for nodes that currently have a row; nodes hidden under a collapsed
    /// parent, or unknown, give -1 and false.
    /// </summary>
    public bool TryGetNodeLevel(ITreeListNode node, out int level)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (_visible.TryGetValue(node, out var state))
        {
            level = state.Level;
            return true;
        }

        level = -1;
        return false;
    }

    public void ExpandAll()
    {
        if (Roots is null)
            return;
        foreach (var root in Roots.OfType<ITreeListNode>())
            ExpandSubtree(root);
    }

    public void CollapseAll()
    {
        if (Roots is null)
            return;
        foreach (var root in Roots.OfType<ITreeListNode>())
            CollapseSubtree(root);
    }

    /// <summary>
    /// The path is read from root to target: every node but the last is expanded in turn, which
    /// through OnNodePropertyChanged inserts the rows beneath it when it is itself visible. The
    /// result is false for an empty path, or when the last node still has no row, for example when
    /// the path does not start at a visible root.
    /// </summary>
    public bool RevealNode(IEnumerable<ITreeListNode> path)
    {
        ArgumentNullException.ThrowIfNull(path);

        ITreeListNode? target = null;
        foreach (var node in path)
        {
            if (target is not null)
                target.IsExpanded = true;
            target = node;
        }

        if (target is null || !_visible.ContainsKey(target))
            return false;

        ScrollIntoView(target);
        return true;
    }
    /// <summary>
    /// Setting ItemsSource to anything other than the owned row collection, null included, throws.
    /// </summary>
    protected override void OnItemsSourceChanged(IEnumerable? oldValue, IEnumerable? newValue)
    {
        if (!ReferenceEquals(newValue, _rows))
            throw new InvalidOperationException(
                "TreeListView 的 ItemsSource 由控件拥有, 根节点集合请绑定到 Roots.");

        base.OnItemsSourceChanged(oldValue, newValue);
    }

    /// <summary>
    /// The level is looked up from the row state because a recycled container may last have shown a
    /// row of another depth; items without state get 0.
    /// </summary>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        ArgumentNullException.ThrowIfNull(element);
        base.PrepareContainerForItemOverride(element, item);
        var level = item is ITreeListNode node && _visible.TryGetValue(node, out var state) ? state.Level : 0;
        element.SetValue(LevelPropertyKey, level);
    }

    /// <summary>
    /// Cleared so that a container returned for recycling carries no stale depth.
    /// </summary>
    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.ClearValue(LevelPropertyKey);
        base.ClearContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Tree keys are handled before the ListView's own key processing; when one is handled, the
    /// base class never sees it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (!e.Handled && HandleTreeKey(e))
        {
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Children are expanded before the node itself, so while the node is still collapsed their
    /// changes are ignored, and opening the node then inserts the whole expanded subtree in one
    /// Open call. Leaves are left as they are.
    /// </summary>
    private static void ExpandSubtree(ITreeListNode node)
    {
        if (!node.HasChildren)
            return;
        foreach (var child in node.Children)
            ExpandSubtree(child);
        node.IsExpanded = true;
    }

    /// <summary>
    /// The node collapses first, removing its descendant rows, so the deeper collapses act on nodes
    /// without rows and cause no row changes.
    /// </summary>
    private static void CollapseSubtree(ITreeListNode node)
    {
        node.IsExpanded = false;
        foreach (var child in node.Children)
            CollapseSubtree(child);
    }

    /// <summary>
    /// Reads the child at an index through an indexer when the collection offers one, and otherwise
    /// by enumerating up to it.
    /// </summary>
    private static object? GetChildAt(IEnumerable children, int index)
        => children switch
        {
            IList list => list[index],
            IReadOnlyList<ITreeListNode> list => list[index],
            _ => children.Cast<object?>().ElementAt(index)
        };

    /// <summary>
    /// Right on an expanded node moves focus to its first child and otherwise expands it; Left on
    /// an expanded node collapses it and otherwise moves focus to the parent. Right, Left, plus and
    /// minus are reported as handled even when nothing changes, such as Right on a leaf.
    /// </summary>
    private bool HandleTreeKey(KeyEventArgs e)
    {
        var node = GetKeyboardTargetNode(e.OriginalSource as DependencyObject);
        if (node is null)
            return false;

        switch (e.Key)
        {
            case Key.Right:
                if (node.IsExpanded)
                    MoveKeyboardFocusToFirstChild(node);
                else if (node.HasChildren)
                    node.IsExpanded = true;
                return true;
            case Key.Left:
                if (node.IsExpanded)
                    node.IsExpanded = false;
                else
                    MoveKeyboardFocusToParent(node);
                return true;
            case Key.Add or Key.OemPlus:
                if (node.HasChildren)
                    node.IsExpanded = true;
                return true;
            case Key.Subtract or Key.OemMinus:
                node.IsExpanded = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Prefers the node whose container raised the key event, and falls back to the selected item
    /// when the source is outside any row container.
    /// </summary>
    private ITreeListNode? GetKeyboardTargetNode(DependencyObject? source)
    {
        if (source is not null &&
            ItemsControl.ContainerFromElement(this, source) is ListViewItem container &&
            ItemContainerGenerator.ItemFromContainer(container) is ITreeListNode node)
        {
            return node;
        }

        return SelectedItem as ITreeListNode;
    }

    /// <summary>
    /// The row after an expanded node is its first child only when that row is deeper; an expanded
    /// node with an empty child list is followed by a sibling or an ancestor's sibling, and focus
    /// stays where it is.
    /// </summary>
    private void MoveKeyboardFocusToFirstChild(ITreeListNode node)
    {
        var index = _rows.IndexOf(node);
        if (index < 0 || index + 1 >= _rows.Count)
            return;

        var child = _rows[index + 1];
        if (_visible[child].Level > _visible[node].Level)
            MoveKeyboardFocusTo(child);
    }

    /// <summary>
    /// Scans upward for the first shallower row, which in depth-first order is the parent; for a
    /// root no row is shallower, so focus stays.
    /// </summary>
    private void MoveKeyboardFocusToParent(ITreeListNode node)
    {
        var index = _rows.IndexOf(node);
        if (index < 0)
            return;

        var level = _visible[node].Level;
        for (var i = index - 1; i >= 0; i--)
        {
            var candidate = _rows[i];
            if (_visible[candidate].Level < level)
            {
                MoveKeyboardFocusTo(candidate);
                return;
            }
        }
    }

    /// <summary>
    /// With virtualization the target may have no container yet, so it is scrolled into view and
    /// focusing is retried once layout has run at Loaded priority, skipped if the node has lost its
    /// row in the meantime.
    /// </summary>
    private void MoveKeyboardFocusTo(ITreeListNode node)
    {
        if (TryFocusContainer(node))
            return;

        ScrollIntoView(node);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (!_visible.ContainsKey(node))
                return;

            UpdateLayout();
            TryFocusContainer(node);
        }));
    }

    /// <summary>
    /// While a modifier key is held only focus moves, leaving the current multi-selection alone;
    /// otherwise the node is also made the SelectedItem.
    /// </summary>
    private bool TryFocusContainer(ITreeListNode node)
    {
        if (ItemContainerGenerator.ContainerFromItem(node) is not ListViewItem container)
            return false;

        container.Focus();
        if (Keyboard.Modifiers != ModifierKeys.None)
            return true;

        SelectedItem = node;
        ListBoxSelectionAnchorAccessor.TrySetAnchorItem(this, node, container);
        return true;
    }

    /// <summary>
    /// Runs in one Bulk scope, so a full rebuild reaches the list as a single Reset. The old roots
    /// are unsubscribed and every row is removed, which also releases all child and node
    /// subscriptions, before the new roots are subscribed and inserted at level 0 from row 0.
    /// </summary>
    private void OnRootsChanged(IEnumerable? oldRoots, IEnumerable? newRoots)
    {
        using var _ = _rows.Bulk();

        if (_observedRoots is INotifyCollectionChanged oldNotifying)
            CollectionChangedEventManager.RemoveHandler(oldNotifying, OnRootsCollectionChanged);
        _observedRoots = null;

        RemoveRows(0, _rows.Count);

        if (newRoots is null)
            return;

        _observedRoots = newRoots;
        if (newRoots is INotifyCollectionChanged newNotifying)
            CollectionChangedEventManager.AddHandler(newNotifying, OnRootsCollectionChanged);

        InsertChildren(newRoots, 0, 0);
    }

    /// <summary>
    /// Roots use -1 as parent index and level, so their children land at level 0 starting at row 0,
    /// and CountDescendants(-1, -1) counts every row.
    /// </summary>
    private void OnRootsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _observedRoots) || _observedRoots is null)
            return;

        ApplyChildrenChange(_observedRoots, -1, -1, e);
    }

    /// <summary>
    /// Ignores collections that are no longer observed or whose owner has lost its row; otherwise
    /// applies the change below the owner's row.
    /// </summary>
    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (sender is null ||
            !_observedChildren.TryGetValue(sender, out var node) ||
            !_visible.TryGetValue(node, out var state))
        {
            return;
        }

        ApplyChildrenChange(
            (IEnumerable)sender,
            _rows.IndexOf(node),
            state.Level,
            e);
    }

    /// <summary>
    /// A null or empty property name means all properties changed, so it is treated like
    /// IsExpanded. The guards compare IsExpanded with whether the children are open, so a repeated
    /// notification changes nothing.
    /// </summary>
    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ITreeListNode node || !_visible.TryGetValue(node, out var state))
            return;

        switch (e.PropertyName)
        {
            case nameof(ITreeListNode.IsExpanded) or "" or null when node.IsExpanded && state.OpenChildren is null:
                {
                    // Batches only when the direct children exceed the threshold; children of
                    // expanded children are not counted.
                    using var bulk = node.Children.Count > BulkThreshold ? _rows.Bulk() : (RowCollection.Scope?)null;
                    Open(node, state, _rows.IndexOf(node));
                }
                break;

            case nameof(ITreeListNode.IsExpanded) or "" or null when !node.IsExpanded && state.OpenChildren is not null:
                {
                    var index = _rows.IndexOf(node);
                    // The rows about to be removed are counted to decide whether to batch.
                    using var bulk = CountDescendants(index, state.Level) > BulkThreshold
                        ? _rows.Bulk() : (RowCollection.Scope?)null;
                    Close(node, state, index);
                }
                break;

            // A new Children instance on an open node is shown by closing and reopening at the
            // same row, keeping the node's own row and level. A collapsed node needs nothing,
            // since Open reads Children when it expands.
            case nameof(ITreeListNode.Children):
                if (state.OpenChildren is not null && !ReferenceEquals(state.OpenChildren, node.Children))
                {
                    var index = _rows.IndexOf(node);
                    Close(node, state, index);
                    Open(node, state, index);
                }
                break;
        }
    }
    /// <summary>
    /// Add, Replace and Move with a known index are applied in place: the rows of old items and
    /// their subtrees are removed by identity, and new items are inserted after the subtree of the
    /// preceding sibling. Reset, or any of these without a starting index, falls through to
    /// rebuilding every row under the parent from the collection's current contents.
    /// </summary>
    private void ApplyChildrenChange(
        IEnumerable children,
        int parentIndex,
        int parentLevel,
        NotifyCollectionChangedEventArgs e)
    {
        var level = parentLevel + 1;

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                if (e.NewStartingIndex >= 0)
                {
                    InsertChildren(
                        e.NewItems!,
                        level,
                        RowIndexForChild(children, parentIndex, level, e.NewStartingIndex));
                    return;
                }
                break;

            case NotifyCollectionChangedAction.Remove:
                // Removal goes by the removed nodes themselves, so it needs no index; nodes
                // without a row are skipped.
                RemoveSubtrees(e.OldItems!);
                return;

            case NotifyCollectionChangedAction.Replace:
                if (e.NewStartingIndex >= 0)
                {
                    RemoveSubtrees(e.OldItems!);
                    InsertChildren(
                        e.NewItems!,
                        level,
                        RowIndexForChild(children, parentIndex, level, e.NewStartingIndex));
                    return;
                }
                break;

            // By the time of a move the collection is already in its new order, so after the moved
            // rows are removed RowIndexForChild finds the new preceding sibling.
            case NotifyCollectionChangedAction.Move:
                if (e.NewStartingIndex >= 0)
                {
                    RemoveSubtrees(e.OldItems!);
                    InsertChildren(
                        e.NewItems!,
                        level,
                        RowIndexForChild(children, parentIndex, level, e.NewStartingIndex));
                    return;
                }
                break;
        }

        var descendants = CountDescendants(parentIndex, parentLevel);
        // Batches when either the rows removed or the new child count exceed the threshold; a
        // collection that is not an ICollection is judged only by the rows removed.
        using var _ = descendants > BulkThreshold || children is ICollection { Count: > BulkThreshold }
            ? _rows.Bulk() : (RowCollection.Scope?)null;

        RemoveRows(parentIndex + 1, descendants);
        InsertChildren(children, level, parentIndex + 1);
    }

    /// <summary>
    /// A child goes right after the subtree of its preceding sibling, or right after the parent
    /// when it is first or the sibling has no row. Example: a sibling at row 5 with level 1, rows 6
    /// and 7 at level 2 and row 8 at level 1 gives 5 + 1 + 2 = 8.
    /// </summary>
    private int RowIndexForChild(
        IEnumerable children,
        int parentIndex,
        int childLevel,
        int childIndex)
    {
        if (childIndex <= 0)
            return parentIndex + 1;

        if (GetChildAt(children, childIndex - 1) is not ITreeListNode precedingSibling)
            return parentIndex + 1;

        var precedingIndex = _rows.IndexOf(precedingSibling);
        if (precedingIndex >= 0)
            return precedingIndex + 1 + CountDescendants(precedingIndex, childLevel);

        return parentIndex + 1;
    }

    /// <summary>
    /// The index advances by each subtree's row count, so every sibling follows the previous
    /// sibling's descendants; items that are not nodes are skipped.
    /// </summary>
    private void InsertChildren(IEnumerable children, int level, int index)
    {
        foreach (var child in children.OfType<ITreeListNode>())
            index += InsertSubtree(child, level, index);
    }

    /// <summary>
    /// Rows are identified by reference, so an instance may appear only once in the visible tree.
    /// Returns the rows added, meaning the node plus whatever Open inserts; an expanded node with
    /// two leaf children returns 3.
    /// </summary>
    private int InsertSubtree(ITreeListNode node, int level, int index)
    {
        if (_visible.ContainsKey(node))
            throw new InvalidOperationException(
                "同一个节点实例在树中出现了两次, TreeListView 按引用识别行.");

        var state = new VisibleNode(level);
        _visible.Add(node, state);
        // Weak, as for the roots, so nodes that outlive the view do not keep the control alive.
        PropertyChangedEventManager.AddHandler(node, OnNodePropertyChanged, string.Empty);
        _rows.Insert(index, node);

        return 1 + (node.IsExpanded ? Open(node, state, index) : 0);
    }

    /// <summary>
    /// OpenChildren is set and the collection subscribed before the children are inserted, so from
    /// then on the handlers treat the node as open. Returns the number of rows inserted below the
    /// node.
    /// </summary>
    private int Open(ITreeListNode node, VisibleNode state, int nodeIndex)
    {
        var children = node.Children;
        state.OpenChildren = children;

        if (children is INotifyCollectionChanged notifying)
        {
            _observedChildren[children] = node;
            CollectionChangedEventManager.AddHandler(notifying, OnChildrenChanged);
        }

        var index = nodeIndex + 1;
        foreach (var child in children)
            index += InsertSubtree(child, state.Level + 1, index);

        return index - nodeIndex - 1;
    }

    /// <summary>
    /// Removes the descendant rows, which releases their own open children, and then releases the
    /// node's collection.
    /// </summary>
    private void Close(ITreeListNode node, VisibleNode state, int nodeIndex)
    {
        RemoveRows(nodeIndex + 1, CountDescendants(nodeIndex, state.Level));
        ReleaseChildren(state);
    }

    private void ReleaseChildren(VisibleNode state)
    {
        if (state.OpenChildren is null)
            return;

        if (state.OpenChildren is INotifyCollectionChanged notifying)
        {
            _observedChildren.Remove(state.OpenChildren);
            CollectionChangedEventManager.RemoveHandler(notifying, OnChildrenChanged);
        }
        state.OpenChildren = null;
    }

    /// <summary>
    /// Each removed node takes its whole contiguous subtree with it, found by level from the node's
    /// current row.
    /// </summary>
    private void RemoveSubtrees(IList nodes)
    {
        foreach (var node in nodes.OfType<ITreeListNode>())
        {
            if (!_visible.TryGetValue(node, out var state))
                continue;

            var index = _rows.IndexOf(node);
            RemoveRows(index, 1 + CountDescendants(index, state.Level));
        }
    }

    /// <summary>
    /// Walks forward while rows are deeper than the given level. Example: levels 0, 1, 2, 1, 0 from
    /// index 0 stop at index 4, giving 3.
    /// </summary>
    private int CountDescendants(int index, int level)
    {
        var end = index + 1;
        while (end < _rows.Count && _visible[_rows[end]].Level > level)
            end++;
        return end - index - 1;
    }

    /// <summary>
    /// Removes from the last row backwards so the earlier indexes in the range stay valid, and
    /// unhooks each node's subscriptions before dropping its state.
    /// </summary>
    private void RemoveRows(int start, int count)
    {
        for (var i = start + count - 1; i >= start; i--)
        {
            var node = _rows[i];
            ReleaseChildren(_visible[node]);
            PropertyChangedEventManager.RemoveHandler(node, OnNodePropertyChanged, string.Empty);
            _visible.Remove(node);
            _rows.RemoveAt(i);
        }
    }

    /// <summary>
    /// Level is fixed for the life of the row; a node that moves is removed and reinserted with new
    /// state. OpenChildren is non-null exactly while the node's children are shown.
    /// </summary>
    private sealed class VisibleNode(int level)
    {
        public int Level { get; } = level;
        public IReadOnlyList<ITreeListNode>? OpenChildren { get; set; }
    }

    /// <summary>
    /// While any Bulk scope is open, change events are swallowed and only noted. When the outermost
    /// scope ends after a change, Count, Item[] and one Reset are raised so bound lists
    /// resynchronise once.
    /// </summary>
    private sealed class RowCollection : ObservableCollection<ITreeListNode>
    {
        private int _depth;
        private bool _changed;

        public Scope Bulk()
        {
            _depth++;
            return new Scope(this);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_depth > 0)
            {
                _changed = true;
                return;
            }
            base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_depth == 0)
                base.OnPropertyChanged(e);
        }

        private void End()
        {
            if (--_depth > 0 || !_changed)
                return;

            _changed = false;
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            base.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Callers hold it as a nullable Scope, so a null value means no batching and nothing to
        /// end.
        /// </summary>
        public readonly struct Scope(RowCollection owner) : IDisposable
        {
            public void Dispose() => owner.End();
        }
    }

}
