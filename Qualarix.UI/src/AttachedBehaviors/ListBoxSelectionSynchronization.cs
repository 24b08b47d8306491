/*
 * Keeps a ListBox's selection and a bound IList in step in both directions, and shares one
 * selection anchor among all ListBoxes bound to the same list instance. Setting
 * SynchronizedSelectedItems hooks the control once, registers it in a per-list group, and
 * subscribes to the list's change notifications. Collection changes are pushed into the control
 * through the dispatcher. SelectionChanged writes the control's delta, or a full replacement, back
 * into the list. Mouse and key preview handlers commit the shared anchor, which the other
 * ListBoxes in the group then apply. A per-control IsUpdating flag keeps each direction from
 * echoing the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Qualarix.Diagnostics;
using Qualarix.Framework;
using Qualarix.UI.VisualTree;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// Synchronizes the selected items of a <see cref="ListBox"/> with a collection.
/// </summary>
public static class ListBoxSelectionSynchronization
{
    /// <summary>
    /// Identifies the attached synchronized-selection collection.
    /// </summary>
    public static readonly DependencyProperty SynchronizedSelectedItemsProperty =
        DependencyProperty.RegisterAttached(
            "SynchronizedSelectedItems",
            typeof(IList),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(null, OnSynchronizedSelectedItemsChanged));

    /// <summary>
    /// Identifies whether synchronized selection writes user-driven control state back into the collection.
    /// </summary>
    public static readonly DependencyProperty IsSelectionWriteBackEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsSelectionWriteBackEnabled",
            typeof(bool),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(true));

    /// <summary>
    /// Returns the synchronized collection for the given object.
    /// </summary>
    /// <param name="obj">The object whose synchronized collection should be read.</param>
    public static IList? GetSynchronizedSelectedItems(DependencyObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        return (IList?)obj.GetValue(SynchronizedSelectedItemsProperty);
    }

    /// <summary>
    /// Sets the synchronized collection for the given object.
    /// </summary>
    /// <param name="obj">The object to update.</param>
    /// <param name="value">The collection to synchronize.</param>
    public static void SetSynchronizedSelectedItems(DependencyObject obj, IList? value)
    {
        ArgumentNullException.ThrowIfNull(obj);
        obj.SetValue(SynchronizedSelectedItemsProperty, value);
    }

    /// <summary>
    /// Returns whether synchronized selection writes control input back into the collection.
    /// </summary>
    /// <param name="obj">The object whose write-back state should be read.</param>
    public static bool GetIsSelectionWriteBackEnabled(DependencyObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        return (bool)obj.GetValue(IsSelectionWriteBackEnabledProperty);
    }

    /// <summary>
    /// Sets whether synchronized selection writes control input back into the collection.
    /// </summary>
    /// <param name="obj">The object to update.</param>
    /// <param name="value">Whether write-back should be enabled.</param>
    public static void SetIsSelectionWriteBackEnabled(DependencyObject obj, bool value)
    {
        ArgumentNullException.ThrowIfNull(obj);
        obj.SetValue(IsSelectionWriteBackEnabledProperty, value);
    }

    /// <summary>
    /// Per-control reentrancy flag. It is set around every programmatic change this class makes, so
    /// the SelectionChanged, collection and anchor paths can tell their own echoes from user input.
    /// </summary>
    private static bool GetIsUpdating(DependencyObject obj) => (bool)obj.GetValue(IsUpdatingProperty);

    private static void SetIsUpdating(DependencyObject obj, bool value) => obj.SetValue(IsUpdatingProperty, value);

    /// <summary>
    /// Holds the pending replace-or-extend decision for one input gesture. Only SelectionChanged
    /// events raised before the Input-priority callback queued in BeginDirectSelectionInput can see
    /// it.
    /// </summary>
    private static DirectSelectionInputRequest? GetDirectSelectionInputRequest(
        DependencyObject obj) =>
        (DirectSelectionInputRequest?)obj.GetValue(DirectSelectionInputRequestProperty);

    private static void SetDirectSelectionInputRequest(
        DependencyObject obj,
        DirectSelectionInputRequest? value) =>
        obj.SetValue(DirectSelectionInputRequestProperty, value);

    /// <summary>
    /// The exact delegate instance is stored so that the later `-=` removes the same handler that
    /// `+=` added. A fresh lambda would not match.
    /// </summary>
    private static NotifyCollectionChangedEventHandler? GetCollectionChangedHandler(DependencyObject obj) =>
        (NotifyCollectionChangedEventHandler?)obj.GetValue(CollectionChangedHandlerProperty);

    private static void SetCollectionChangedHandler(DependencyObject obj, NotifyCollectionChangedEventHandler? value) =>
        obj.SetValue(CollectionChangedHandlerProperty, value);

    /// <summary>
    /// Stored for the same reason as the collection handler: RemoveValueChanged needs the delegate
    /// instance that was passed to AddValueChanged.
    /// </summary>
    private static EventHandler? GetItemsSourceChangedHandler(DependencyObject obj) =>
        (EventHandler?)obj.GetValue(ItemsSourceChangedHandlerProperty);

    private static void SetItemsSourceChangedHandler(DependencyObject obj, EventHandler? value) =>
        obj.SetValue(ItemsSourceChangedHandlerProperty, value);

    private static bool GetIsHooked(DependencyObject obj) => (bool)obj.GetValue(IsHookedProperty);

    private static void SetIsHooked(DependencyObject obj, bool value) => obj.SetValue(IsHookedProperty, value);

    /// <summary>
    /// Groups are keyed by the list's object identity, so two lists with equal contents get
    /// separate groups. Callers already holding GroupGate re-enter it here, which
    /// System.Threading.Lock allows on the owning thread.
    /// </summary>
    private static SynchronizationGroup GetGroup(IList list)
    {
        using (GroupGate.EnterScope())
        {
            return GroupTable.GetOrCreateValue(list);
        }
    }

    /// <summary>
    /// Adds the ListBox to the list's group at most once, pruning collected controls first. It also
    /// seeds the shared anchor the first time any member can see an item.
    /// </summary>
    private static void RegisterListBox(IList list, ListBox listBox)
    {
        using (GroupGate.EnterScope())
        {
            var group = GetGroup(list);
            group.ListBoxes.RemoveAll(reference => !reference.TryGetTarget(out _));

            // Compares by reference, so Loaded, ItemsSource changes and property changes can all
            // call this repeatedly without duplicating the entry.
            if (!group.ListBoxes.Any(reference => reference.TryGetTarget(out var target) && ReferenceEquals(target, listBox)))
            {
                group.ListBoxes.Add(new WeakReference<ListBox>(listBox));
            }

            if (!group.Anchor.HasValue)
            {
                // Resolve the first commit from the shared source order, not from
                // whichever bucket is constructed first.
                var item = Enumerable.Cast<object?>(list)
                    .LastOrDefault(item => item is not null && listBox.Items.Contains(item));

                if (item is not null)
                {
                    group.Anchor.Commit(item);
                }
            }
        }
    }

    /// <summary>
    /// Removes this ListBox and any collected entries in one pass. The group itself stays in the
    /// weak table for as long as the list instance lives.
    /// </summary>
    private static void UnregisterListBox(IList list, ListBox listBox)
    {
        using (GroupGate.EnterScope())
        {
            var group = GetGroup(list);
            group.ListBoxes.RemoveAll(reference =>
                !reference.TryGetTarget(out var target) || ReferenceEquals(target, listBox));
        }
    }

    /// <summary>
    /// Each anchor accessor below takes GroupGate for a single operation. The anchor's mutable
    /// state is therefore read and written only under the lock, even when the calls arrive from
    /// different ListBoxes.
    /// </summary>
    private static SelectionAnchorRequest? GetSharedAnchorRequest(IList list)
    {
        using (GroupGate.EnterScope())
        {
            return GetGroup(list).Anchor.CaptureRequest();
        }
    }

    private static SelectionAnchorCheckpoint CaptureSharedAnchorCheckpoint(IList list)
    {
        using (GroupGate.EnterScope())
        {
            return GetGroup(list).Anchor.CaptureCheckpoint();
        }
    }

    private static SelectionAnchorRequest CommitSharedAnchor(IList list, object item)
    {
        using (GroupGate.EnterScope())
        {
            return GetGroup(list).Anchor.Commit(item);
        }
    }

    /// <summary>
    /// Commits only against a checkpoint captured earlier. A false result is logged by the keyboard
    /// path as a stale commit, and the anchor is then neither applied nor broadcast.
    /// </summary>
    private static bool TryCommitSharedAnchor(
        IList list,
        SelectionAnchorCheckpoint checkpoint,
        object item,
        out SelectionAnchorRequest request)
    {
        using (GroupGate.EnterScope())
        {
            return GetGroup(list).Anchor.TryCommit(checkpoint, item, out request);
        }
    }

    private static bool IsCurrentSharedAnchor(IList list, SelectionAnchorRequest request)
    {
        using (GroupGate.EnterScope())
        {
            return GetGroup(list).Anchor.IsCurrent(request);
        }
    }

    /// <summary>
    /// The staleness check and the member snapshot are taken together under the lock. The controls
    /// are then updated after the lock is released, so UI work and dispatcher marshalling never run
    /// while GroupGate is held.
    /// </summary>
    private static void BroadcastAnchorRequest(IList list, ListBox? source, SelectionAnchorRequest request)
    {
        bool current;
        List<ListBox> targets;

        using (GroupGate.EnterScope())
        {
            var group = GetGroup(list);
            current = group.Anchor.IsCurrent(request);
            group.ListBoxes.RemoveAll(reference => !reference.TryGetTarget(out _));
            targets = group.ListBoxes
                .Select(reference => reference.TryGetTarget(out var target) ? target : null)
                .Where(target => target is not null)
                .Cast<ListBox>()
                .ToList();
        }

        // A request that is no longer current is dropped for every member, not just the source.
        // Only a log entry records it, and only when a source control is known.
        if (!current)
        {
            if (source is not null)
            {
                LogAnchorSynchronization(
                    source,
                    list,
                    "broadcast-stale",
                    request,
                    null);
            }

            return;
        }

        // The source is skipped because the callers have already written the anchor into it.
        // ApplySharedAnchorToListBox still re-checks currency per target, since another commit may
        // land while this loop runs.
        foreach (var target in targets)
        {
            if (source is null || !ReferenceEquals(target, source))
            {
                ApplySharedAnchorToListBox(target, request);
            }
        }
    }

    /// <summary>
    /// Runs once per ListBox, guarded by IsHooked. Unloaded does not clear that flag, so the event
    /// handlers stay attached across unload and a later Loaded can restore the group and collection
    /// wiring.
    /// </summary>
    private static void EnsureHooked(ListBox listBox)
    {
        if (GetIsHooked(listBox))
        {
            return;
        }

        SetIsHooked(listBox, true);
        listBox.Loaded += ListBox_Loaded;
        listBox.Unloaded += ListBox_Unloaded;
        // The remove-then-add pairs guarantee one subscription per handler even if this path ever
        // runs with the handler already attached.
        listBox.SelectionChanged -= ListBox_SelectionChanged;
        listBox.SelectionChanged += ListBox_SelectionChanged;
        listBox.PreviewMouseLeftButtonDown -= ListBox_PreviewMouseLeftButtonDown;
        listBox.PreviewMouseLeftButtonDown += ListBox_PreviewMouseLeftButtonDown;
        listBox.PreviewKeyDown -= ListBox_PreviewKeyDown;
        listBox.PreviewKeyDown += ListBox_PreviewKeyDown;
        listBox.IsKeyboardFocusWithinChanged -= ListBox_IsKeyboardFocusWithinChanged;
        listBox.IsKeyboardFocusWithinChanged += ListBox_IsKeyboardFocusWithinChanged;
        listBox.IsVisibleChanged -= ListBox_IsVisibleChanged;
        listBox.IsVisibleChanged += ListBox_IsVisibleChanged;

        // ItemsSource has no changed event on ItemsControl, so a property descriptor watches it.
        // The descriptor keeps the handler, and through it the ListBox, reachable until
        // RemoveValueChanged is called.
        var itemsSourceDescriptor = DependencyPropertyDescriptor.FromProperty(
            ListBox.ItemsSourceProperty,
            typeof(ItemsControl));
        EventHandler itemsSourceChanged = (_, _) => OnListBoxItemsSourceChanged(listBox);
        itemsSourceDescriptor.AddValueChanged(listBox, itemsSourceChanged);
        SetItemsSourceChangedHandler(listBox, itemsSourceChanged);
    }

    /// <summary>
    /// Undoes what Unloaded tore down: group membership, collection subscription and ItemsSource
    /// watching. It then pushes the current list and the current shared anchor into the control.
    /// </summary>
    private static void ListBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        var list = GetSynchronizedSelectedItems(listBox);
        if (list is null)
        {
            return;
        }

        RegisterListBox(list, listBox);
        AttachCollectionChangedHandler(listBox, list);
        EnsureItemsSourceChangedHandler(listBox);
        ApplySynchronizedSelectionToControl(listBox, list);
        ApplySharedAnchorToListBox(listBox, GetSharedAnchorRequest(list));
    }

    /// <summary>
    /// Tears down the references that would otherwise keep the ListBox alive from the outside: the
    /// list's CollectionChanged delegate, the descriptor handler and the group entry. The attached
    /// list value itself is kept, so Loaded can rebuild everything from it.
    /// </summary>
    private static void ListBox_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        var list = GetSynchronizedSelectedItems(listBox);
        if (list is INotifyCollectionChanged notifyCollectionChanged)
        {
            var handler = GetCollectionChangedHandler(listBox);
            if (handler is not null)
            {
                notifyCollectionChanged.CollectionChanged -= handler;
            }
        }

        var itemsSourceDescriptor = DependencyPropertyDescriptor.FromProperty(
            ListBox.ItemsSourceProperty,
            typeof(ItemsControl));
        var itemsSourceChangedHandler = GetItemsSourceChangedHandler(listBox);
        if (itemsSourceChangedHandler is not null)
        {
            itemsSourceDescriptor.RemoveValueChanged(listBox, itemsSourceChangedHandler);
        }
        SetItemsSourceChangedHandler(listBox, null);
        SetCollectionChangedHandler(listBox, null);
        if (list is not null)
        {
            UnregisterListBox(list, listBox);
        }
    }

    /// <summary>
    /// The old list is unsubscribed and left before the new one is joined, so a ListBox belongs to
    /// at most one group at a time. Setting the value to null leaves the control's current
    /// selection in place, because the apply and anchor steps do nothing for a null list.
    /// </summary>
    private static void OnSynchronizedSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListBox listBox)
        {
            return;
        }

        EnsureHooked(listBox);

        if (e.OldValue is INotifyCollectionChanged oldObservable)
        {
            var handler = GetCollectionChangedHandler(listBox);
            if (handler is not null)
            {
                oldObservable.CollectionChanged -= handler;
            }

            SetCollectionChangedHandler(listBox, null);
        }

        if (e.OldValue is IList oldList)
        {
            UnregisterListBox(oldList, listBox);
        }

        if (e.NewValue is IList newList)
        {
            RegisterListBox(newList, listBox);
        }

        // AttachCollectionChangedHandler skips the subscription if a handler is already stored, so
        // the old handler has to be cleared above first.
        AttachCollectionChangedHandler(listBox, e.NewValue as IList);
        ApplySynchronizedSelectionToControl(listBox, e.NewValue as IList);

        if (e.NewValue is IList newSynchronizedItems)
        {
            ApplySharedAnchorToListBox(listBox, GetSharedAnchorRequest(newSynchronizedItems));
        }
    }

    /// <summary>
    /// Control-to-list path. It is skipped while this class itself is changing the control, which
    /// is what stops list-driven selection from being written straight back into the list.
    /// </summary>
    private static void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var listBox = (ListBox)sender;
        var synchronizedItems = GetSynchronizedSelectedItems(listBox);
        if (synchronizedItems is null)
        {
            return;
        }

        if (GetIsUpdating(listBox))
        {
            return;
        }

        if (!GetIsSelectionWriteBackEnabled(listBox))
        {
            LogSelectionSynchronization(
                listBox,
                synchronizedItems,
                "control-to-vm-suppressed",
                $"added={e.AddedItems.Count} removed={e.RemovedItems.Count} " +
                $"addedItems=\"{DescribeSyncItems(e.AddedItems)}\" " +
                $"removedItems=\"{DescribeSyncItems(e.RemovedItems)}\"");
            // With write-back disabled, the user's change is overwritten at Background priority,
            // after pending input has been handled, by re-applying the list's contents over the
            // control.
            QueueSynchronizedSelectionApplication(listBox, synchronizedItems, DispatcherPriority.Background);
            return;
        }

        // Null means the change did not come from a just-previewed mouse or key gesture, for
        // example a programmatic change. The delta path is then used.
        var inputRequest = GetDirectSelectionInputRequest(listBox);

        try
        {
            SetIsUpdating(listBox, true);
            // When the list supports it, the removals and additions below are batched under one
            // deferral scope instead of raising a notification per change.
            if (synchronizedItems is IDeferCollectionNotifications deferNotifications)
            {
                using (deferNotifications.DeferNotifications())
                {
                    ApplySelectionToVm(
                        listBox,
                        synchronizedItems,
                        e,
                        inputRequest?.ReplacesSharedSelection ?? false);
                }
            }
            else
            {
                ApplySelectionToVm(
                    listBox,
                    synchronizedItems,
                    e,
                    inputRequest?.ReplacesSharedSelection ?? false);
            }
        }
        finally
        {
            // Cleared in finally so an exception thrown by the list does not leave the control
            // deaf to all later synchronization.
            SetIsUpdating(listBox, false);
        }

        LogSelectionSynchronization(
            listBox,
            synchronizedItems,
            "control-to-vm-applied",
            $"inputMode={(inputRequest is null ? "delta" : inputRequest.ReplacesSharedSelection ? "replace" : "extend")} " +
            $"added={e.AddedItems.Count} removed={e.RemovedItems.Count} " +
            $"addedItems=\"{DescribeSyncItems(e.AddedItems)}\" " +
            $"removedItems=\"{DescribeSyncItems(e.RemovedItems)}\"");
    }

    private static void ApplySelectionToVm(
        ListBox listBox,
        IList synchronizedItems,
        SelectionChangedEventArgs e,
        bool replaceSharedSelection)
    {
        // Worked delta: the list is [A, B], and the user ctrl-clicks so that A is removed and C is
        // added. A is no longer selected and is in the list, so it is removed. C passes the type
        // check and is new, so it is appended, giving [B, C].
        if (e.RemovedItems.Count == 0 && e.AddedItems.Count == 0)
        {
            return;
        }

        // Collection filtering can leave the synchronized backing list untouched
        // while removing the only visible grouping header from the ListBox. The
        // ListBox then reports the previous selections as removed. Those removals
        // are not a user clear; preserve the persisted selection until one of the
        // items can be visibly found again.
        if (e.RemovedItems.Count > 0 &&
            e.AddedItems.Count == 0 &&
            listBox.Items.Count == 0)
        {
            return;
        }

        // Set for plain clicks or keys without Ctrl or Shift, as decided by the input policy. The
        // list is then rebuilt from the control's full selection instead of applying the delta.
        if (replaceSharedSelection)
        {
            ReplaceSelectionFromControl(listBox, synchronizedItems);
            return;
        }

        // Tracks what the list contains as the loops run, so an item added twice in one event is
        // appended only once.
        var desired = new HashSet<object>();
        foreach (var item in synchronizedItems)
        {
            desired.Add(item!);
        }

        var currentSelectedItems = new HashSet<object>();
        foreach (var item in listBox.SelectedItems)
        {
            currentSelectedItems.Add(item);
        }

        foreach (var item in e.RemovedItems)
        {
            // Some ListBox containers can report duplicated removal notifications
            // during async VM updates. The selection is removed only when the item
            // was still represented by the synchronized collection and is now gone
            // from the ListBox.
            if (currentSelectedItems.Contains(item))
            {
                continue;
            }

            if (desired.Remove(item))
            {
                synchronizedItems.Remove(item);
            }
        }

        var rejectedAddedItems = new List<object>();

        foreach (var item in e.AddedItems)
        {
            // Items of the wrong type for a typed list are never inserted. They are deselected in
            // the control afterwards, so the two sides do not disagree.
            if (!CanSynchronizeItem(synchronizedItems, item))
            {
                if (item is not null)
                {
                    rejectedAddedItems.Add(item);
                }

                continue;
            }

            if (desired.Add(item!))
            {
                synchronizedItems.Add(item!);
            }
        }

        // Deselecting happens after the loop. Changing the control's selection inside the
        // enumeration of e.AddedItems would change the collections this method is reading.
        foreach (var item in rejectedAddedItems)
        {
            RemoveSelectionFromControl(listBox, item);
        }
    }

    /// <summary>
    /// The list ends up in the control's SelectedItems order, minus any items its element type
    /// rejects. The rejected items are then deselected in the control, which raises a nested
    /// SelectionChanged that the caller's IsUpdating flag suppresses.
    /// </summary>
    private static void ReplaceSelectionFromControl(ListBox listBox, IList synchronizedItems)
    {
        var synchronizable = new List<object>();
        var rejected = new List<object>();

        foreach (var item in listBox.SelectedItems)
        {
            if (CanSynchronizeItem(synchronizedItems, item))
            {
                synchronizable.Add(item!);
            }
            else if (item is not null)
            {
                rejected.Add(item);
            }
        }

        synchronizedItems.Clear();
        foreach (var item in synchronizable)
        {
            synchronizedItems.Add(item);
        }

        foreach (var item in rejected)
        {
            RemoveSelectionFromControl(listBox, item);
        }
    }

    /// <summary>
    /// Items are filtered by the list's generic element type. Examples: List&lt;object&gt; or a
    /// non-generic ArrayList accepts anything; List&lt;string&gt; rejects an int; List&lt;int&gt;
    /// rejects null, while List&lt;int?&gt; accepts it.
    /// </summary>
    private static bool CanSynchronizeItem(IList synchronizedItems, object? item)
    {
        var elementType = GetListElementType(synchronizedItems);

        if (elementType is null || elementType == typeof(object))
        {
            return true;
        }

        if (item is null)
        {
            return !elementType.IsValueType || Nullable.GetUnderlyingType(elementType) is not null;
        }

        return elementType.IsInstanceOfType(item);
    }

    /// <summary>
    /// For arrays this returns the array element type. For a type declared as IList&lt;T&gt; it
    /// returns T. Otherwise it returns T from the first IList&lt;T&gt; interface that GetInterfaces
    /// reports. So ObservableCollection&lt;Row&gt; yields Row, and a type with no IList&lt;T&gt; at
    /// all yields null.
    /// </summary>
    private static Type? GetListElementType(IList synchronizedItems)
    {
        var listType = synchronizedItems.GetType();

        if (listType.IsArray)
        {
            return listType.GetElementType();
        }

        if (listType.IsGenericType && listType.GetGenericTypeDefinition() == typeof(IList<>))
        {
            return listType.GetGenericArguments()[0];
        }

        var genericListInterface = listType.GetInterfaces()
            .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>));

        return genericListInterface?.GetGenericArguments()[0];
    }

    /// <summary>
    /// Runs in the preview phase so the shared anchor is committed from the clicked container
    /// before WPF processes the click and updates its own selection and anchor.
    /// </summary>
    private static void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var listBox = (ListBox)sender;
        var synchronizedItems = GetSynchronizedSelectedItems(listBox);
        var writeBackEnabled = GetIsSelectionWriteBackEnabled(listBox);

        if (synchronizedItems is null || !writeBackEnabled)
        {
            return;
        }

        // Resolve the containing item before WPF commits the selection. Waiting
        // for SelectionChanged allows the next Shift source to observe its own
        // previous click as the anchor.
        var action = ResolveMouseAction(listBox, e.OriginalSource as DependencyObject);

        // Clicks outside any item of this ListBox, such as on the scrollbar or in a nested
        // ListBox, neither start an input request nor move the anchor.
        if (action is not var (item, lastActionContainer))
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        // The replace-or-extend decision is recorded even when the anchor below is not committed,
        // so the coming SelectionChanged still knows how to write back.
        BeginDirectSelectionInput(listBox, modifiers);

        // Read Shift after WPF has computed the mouse gesture. An uncommitted
        // source click must not expose its prospective anchor to children.
        if (!SelectionAnchorInputPolicy.CanCommit(
            writeBackEnabled,
            modifiers.HasFlag(ModifierKeys.Shift)))
        {
            return;
        }

        // Commit, local write, log, then broadcast. The source gets the anchor directly with its
        // clicked container, while the other ListBoxes receive it through
        // ApplySharedAnchorToListBox.
        var request = CommitSharedAnchor(synchronizedItems, item!);
        WriteAnchor(listBox, item!, lastActionContainer);
        LogAnchorSynchronization(
            listBox,
            synchronizedItems,
            "user-anchor-committed",
            request,
            "input=mouse");
        BroadcastAnchorRequest(synchronizedItems, listBox, request);
    }

    private static void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var listBox = (ListBox)sender;
        var synchronizedItems = GetSynchronizedSelectedItems(listBox);
        var writeBackEnabled = GetIsSelectionWriteBackEnabled(listBox);

        if (synchronizedItems is null || !writeBackEnabled)
        {
            return;
        }

        // Only these keys can move the focus or selection. Prior and Next are Page Up and Page
        // Down. Any other key leaves both the input request and the shared anchor untouched.
        if (e.Key is not (Key.Enter or Key.Space or Key.Home or Key.End or Key.Prior or Key.Next
            or Key.Up or Key.Down or Key.Left or Key.Right))
        {
            return;
        }

        // Keyboard navigation can change the container WPF uses as its keyboard
        // anchor. Let the navigation complete first, but capture Shift before
        // the prospective anchor becomes visible to child converters.
        var modifiers = e.KeyboardDevice.Modifiers;
        BeginDirectSelectionInput(listBox, modifiers);

        if (SelectionAnchorInputPolicy.CanCommit(
            writeBackEnabled,
            modifiers.HasFlag(ModifierKeys.Shift)))
        {
            // The commit is queued instead of done here, because the item WPF will treat as the
            // anchor is only known after the key has been processed.
            QueueKeyboardAnchorCommit(listBox, synchronizedItems);
        }
    }

    /// <summary>
    /// Two gestures in quick succession each store their own record instance. The ReferenceEquals
    /// check keeps the earlier gesture's callback from clearing the later one's request, which
    /// value equality between records with the same flag would not.
    /// </summary>
    internal static void BeginDirectSelectionInput(ListBox listBox, ModifierKeys modifiers)
    {
        var request = new DirectSelectionInputRequest(
            SelectionSynchronizationInputPolicy.ShouldReplaceSharedSelection(
                GetIsSelectionWriteBackEnabled(listBox),
                modifiers.HasFlag(ModifierKeys.Control),
                modifiers.HasFlag(ModifierKeys.Shift)));

        SetDirectSelectionInputRequest(listBox, request);
        // Cleared at Input priority, so the request outlives only the SelectionChanged events
        // raised while this gesture is being processed, not changes made later by code.
        listBox.Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            () =>
            {
                if (ReferenceEquals(GetDirectSelectionInputRequest(listBox), request))
                {
                    SetDirectSelectionInputRequest(listBox, null);
                }
            });
    }

    /// <summary>
    /// Only gaining focus matters. Losing focus changes nothing, and the shared anchor is only read
    /// here, never committed.
    /// </summary>
    private static void ListBox_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var listBox = (ListBox)sender;
        var synchronizedItems = GetSynchronizedSelectedItems(listBox);

        if (synchronizedItems is null)
        {
            return;
        }

        if (e.NewValue is bool isFocused && isFocused)
        {
            // Only focused ListBoxes are part of the keyboard presentation
            // domain. Applying the already finalized shared anchor here gives
            // newly gained focus the same border without mutating the shared
            // state from this local presentation event.
            ApplySharedAnchorToListBox(listBox, GetSharedAnchorRequest(synchronizedItems));
        }
    }

    /// <summary>
    /// Hidden-to-visible transitions re-apply the list at Loaded priority. That runs after pending
    /// layout and before Input and Background work.
    /// </summary>
    private static void ListBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not ListBox listBox || e.NewValue is not true)
        {
            return;
        }

        // A newly shown ListBox can receive records added while it was hidden.
        // Its IsVisibleChanged event may dispatch before layout has measured the
        // newly shown ScrollViewer, so wait until the already queued layout pass
        // completes before applying the current synchronized selection.
        SyncControlFromCurrentList(listBox, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The checkpoint is taken before the key is processed. If another commit lands in between,
    /// TryCommit refuses this one instead of overwriting the newer anchor.
    /// </summary>
    private static void QueueKeyboardAnchorCommit(ListBox listBox, IList synchronizedItems)
    {
        var checkpoint = CaptureSharedAnchorCheckpoint(synchronizedItems);

        listBox.Dispatcher.BeginInvoke(
            DispatcherPriority.Input,
            () =>
            {
                // Cancels the commit when the control is mid-update, write-back has been switched
                // off, focus has left, or the ListBox has been rebound to a different list since
                // the key press.
                if (GetIsUpdating(listBox) ||
                    !GetIsSelectionWriteBackEnabled(listBox) ||
                    !listBox.IsKeyboardFocusWithin ||
                    !ReferenceEquals(GetSynchronizedSelectedItems(listBox), synchronizedItems))
                {
                    LogAnchorSynchronization(
                        listBox,
                        synchronizedItems,
                        "keyboard-anchor-cancelled",
                        null,
                        $"reason=ownership expectedVersion={checkpoint.Version}");
                    return;
                }

                // Read the value that WPF finalized before this queued callback.
                var item = ListBoxSelectionAnchorAccessor.TryGetAnchorItem(listBox) ??
                           listBox.SelectedItem;

                if (item is null)
                {
                    return;
                }

                if (!TryCommitSharedAnchor(synchronizedItems, checkpoint, item, out var request))
                {
                    LogAnchorSynchronization(
                        listBox,
                        synchronizedItems,
                        "keyboard-anchor-cancelled",
                        null,
                        $"reason=stale expectedVersion={checkpoint.Version}");
                    return;
                }

                // Unlike the mouse path, the source's own anchor is also applied here, since no
                // container was written during the key preview.
                ApplySharedAnchorToListBox(listBox, request);
                BroadcastAnchorRequest(synchronizedItems, listBox, request);
                LogAnchorSynchronization(
                    listBox,
                    synchronizedItems,
                    "user-anchor-committed",
                    request,
                    "input=keyboard");
            });
    }

    /// <summary>
    /// List-to-control path. It may run on any thread the list raises events on; the work itself
    /// always runs later on the ListBox's dispatcher at Background priority.
    /// </summary>
    private static void Collection_CollectionChanged(ListBox listBox, NotifyCollectionChangedEventArgs e)
    {
        // Marshalled before IsUpdating is read, as a dependency property can be read only on the
        // UI thread.
        if (!listBox.Dispatcher.CheckAccess())
        {
            listBox.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => Collection_CollectionChanged(listBox, e));
            return;
        }

        // A change raised while this control is itself writing the list, during its own
        // SelectionChanged, is dropped here so it is not applied back to the control.
        if (GetIsUpdating(listBox))
        {
            return;
        }

        listBox.Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            () =>
            {
                // Checked again because the flag may have changed between queuing and running.
                if (GetIsUpdating(listBox))
                {
                    return;
                }

                var synchronizedItems = GetSynchronizedSelectedItems(listBox);
                if (synchronizedItems is null)
                {
                    return;
                }

                try
                {
                    SetIsUpdating(listBox, true);
                    // The whole list is re-diffed rather than replaying e, so several queued
                    // notifications converge on the list's final contents whichever order they run
                    // in.
                    SynchronizeSelectionDifference(listBox, synchronizedItems);
                }
                finally
                {
                    SetIsUpdating(listBox, false);
                }

                LogSelectionSynchronization(
                    listBox,
                    synchronizedItems,
                    "vm-to-control-applied",
                    $"collectionAction={e.Action}");
                // Applied after the flag is cleared, because CanApplySharedAnchor refuses to write
                // while IsUpdating is set.
                ApplySharedAnchorToListBox(listBox, GetSharedAnchorRequest(synchronizedItems));
            });
    }

    /// <summary>
    /// Deferred re-apply used by the write-back-disabled, visibility and ItemsSource paths. It is
    /// skipped if the control is mid-update when it runs.
    /// </summary>
    private static void QueueSynchronizedSelectionApplication(
        ListBox listBox,
        IList synchronizedItems,
        DispatcherPriority priority)
    {
        listBox.Dispatcher.BeginInvoke(priority, () =>
        {
            if (GetIsUpdating(listBox))
            {
                return;
            }

            ApplySynchronizedSelectionToControl(listBox, synchronizedItems);
        });
    }

    /// <summary>
    /// Synchronous counterpart used on load and on property change. It returns immediately, without
    /// touching the flag, if another update is already in progress.
    /// </summary>
    private static void ApplySynchronizedSelectionToControl(ListBox listBox, IList? list)
    {
        if (list is null)
        {
            return;
        }

        if (GetIsUpdating(listBox))
        {
            return;
        }

        SetIsUpdating(listBox, true);
        try
        {
            SynchronizeSelectionDifference(listBox, list);
        }
        finally
        {
            SetIsUpdating(listBox, false);
        }
    }

    /// <summary>
    /// Nulls are dropped, and items the control does not display are never selected. In single mode
    /// the last visible list item wins: with list [A, B, C] and only A and C displayed, C is
    /// selected, and with none displayed the selection is cleared.
    /// </summary>
    private static void SynchronizeSelectionDifference(ListBox listBox, IEnumerable desiredEnumerable)
    {
        var desired = Enumerable.Cast<object?>(desiredEnumerable)
            .Where(item => item is not null)
            .Select(item => item!)
            .ToList();

        if (IsSingleSelection(listBox))
        {
            var desiredSelection = desired.LastOrDefault(item => ListBoxContainsItem(listBox, item));
            if (!Equals(listBox.SelectedItem, desiredSelection))
            {
                listBox.SelectedItem = desiredSelection;
            }

            return;
        }

        var desiredSet = new HashSet<object>(desired);
        // Iterates backwards so removing index i does not shift the entries not yet visited. For
        // example, with selected [X, A, Y] and desired {A}, Y goes at index 2, then X at index 0,
        // leaving [A].
        for (var i = listBox.SelectedItems.Count - 1; i >= 0; i--)
        {
            var current = listBox.SelectedItems[i];
            if (current is null || !desiredSet.Contains(current))
            {
                listBox.SelectedItems.Remove(current!);
            }
        }

        // Adds in list order, skipping items already selected or not currently shown by the
        // ListBox.
        foreach (var item in desired)
        {
            if (!listBox.SelectedItems.Contains(item) && ListBoxContainsItem(listBox, item))
            {
                listBox.SelectedItems.Add(item);
            }
        }
    }

    private static bool IsSingleSelection(ListBox listBox) => listBox.SelectionMode == SelectionMode.Single;

    /// <summary>
    /// Used only for items a typed list rejected. In single mode the selection is cleared only if
    /// it is still that item.
    /// </summary>
    private static void RemoveSelectionFromControl(ListBox listBox, object? item)
    {
        if (item is null)
        {
            return;
        }

        if (IsSingleSelection(listBox))
        {
            if (Equals(listBox.SelectedItem, item))
            {
                listBox.SelectedItem = null;
            }

            return;
        }

        if (listBox.SelectedItems.Contains(item))
        {
            listBox.SelectedItems.Remove(item);
        }
    }

    /// <summary>
    /// Any thread may call this; off the UI thread the work is re-posted at Input priority, since
    /// the dependency properties and the generator can be touched only there.
    /// </summary>
    private static void ApplySharedAnchorToListBox(ListBox listBox, SelectionAnchorRequest? request)
    {
        if (request is not { } anchorRequest)
        {
            return;
        }

        if (!listBox.Dispatcher.CheckAccess())
        {
            listBox.Dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                () => ApplySharedAnchorToListBox(listBox, anchorRequest));
            return;
        }

        // Skipped when the control is mid-update, when the request is no longer the group's
        // current anchor, or when this ListBox does not display the item.
        if (!CanApplySharedAnchor(listBox, anchorRequest))
        {
            return;
        }

        // During rapid keyboard and mouse interleavings, a directly requested
        // container can exist while WPF transiently clears NavigationAnchor. Local
        // selection state names the item; the container never overrides state.
        var container = listBox.ItemContainerGenerator.ContainerFromItem(anchorRequest.Item) as ListBoxItem;
        WriteAnchor(listBox, anchorRequest.Item, container);
    }

    /// <summary>
    /// Shared state holds only the item, so every member resolves the item against its own Items on
    /// the UI thread.
    /// </summary>
    private static bool CanApplySharedAnchor(
        ListBox listBox,
        SelectionAnchorRequest request)
    {
        if (GetIsUpdating(listBox))
        {
            return false;
        }

        var synchronizedItems = GetSynchronizedSelectedItems(listBox);
        if (synchronizedItems is null ||
            !IsCurrentSharedAnchor(synchronizedItems, request))
        {
            return false;
        }

        // Find within the current generator on the UI thread. This naturally
        // skips stale requests without making the shared state own UI objects.
        return ListBoxContainsItem(listBox, request.Item);
    }

    /// <summary>
    /// Returns null for clicks outside any ListBoxItem and for containers owned by another
    /// ItemsControl, which keeps clicks in nested ListBoxes local to their own control.
    /// </summary>
    private static (object Item, ListBoxItem Container)? ResolveMouseAction(
        ListBox listBox,
        DependencyObject? source)
    {
        var container = source.FindAncestorOrSelf<ListBoxItem>();

        if (container is null ||
            ItemsControl.ItemsControlFromItemContainer(container) != listBox)
        {
            return null;
        }

        var item = listBox.ItemContainerGenerator.ItemFromContainer(container);

        // The generator's result is accepted only if it is a real item this ListBox displays;
        // otherwise the container's Content is tried.
        if (item != DependencyProperty.UnsetValue && item is not null &&
            ListBoxContainsItem(listBox, item))
        {
            return (item, container);
        }

        // Static item containers may still hold their item in Content after the
        // generator returns the DependencyProperty.UnsetValue sentinel.
        return container.Content is not null &&
               ListBoxContainsItem(listBox, container.Content)
            ? (container.Content, container)
            : null;
    }

    /// <summary>
    /// Runs under IsUpdating so the anchor write cannot trigger this class's own selection or
    /// anchor handlers on the same control.
    /// </summary>
    private static void WriteAnchor(
        ListBox listBox,
        object anchorItem,
        ListBoxItem? lastActionContainer)
    {
        try
        {
            SetIsUpdating(listBox, true);
            // A failed write is only logged. The last-action container is still set afterwards,
            // when one is available.
            if (!ListBoxSelectionAnchorAccessor.TrySetAnchorItem(
                listBox,
                anchorItem,
                lastActionContainer))
            {
                LogAnchorSynchronization(
                    listBox,
                    GetSynchronizedSelectedItems(listBox),
                    "anchor-apply-failed",
                    null,
                    "field=AnchorItem");
            }

            if (lastActionContainer is not null)
            {
                ListBoxSelectionAnchorAccessor.TrySetLastActionItem(
                    listBox,
                    lastActionContainer);
            }
        }
        finally
        {
            SetIsUpdating(listBox, false);
        }
    }

    /// <summary>
    /// Membership is checked against Items, so an item hidden by filtering counts as absent and is
    /// neither selected nor used as an anchor.
    /// </summary>
    private static bool ListBoxContainsItem(ListBox listBox, object? item) =>
        listBox.Items.Contains(item);

    /// <summary>
    /// At most one subscription per control. A list without change notifications is still
    /// synchronized on load, on property change, on visibility and on ItemsSource change, just not
    /// on later edits.
    /// </summary>
    private static void AttachCollectionChangedHandler(ListBox listBox, IList? list)
    {
        if (GetCollectionChangedHandler(listBox) is not null)
        {
            return;
        }

        if (list is not INotifyCollectionChanged notifyCollectionChanged)
        {
            SetCollectionChangedHandler(listBox, null);
            return;
        }

        NotifyCollectionChangedEventHandler handler = (_, args) => Collection_CollectionChanged(listBox, args);
        SetCollectionChangedHandler(listBox, handler);
        notifyCollectionChanged.CollectionChanged += handler;
    }

    /// <summary>
    /// Re-adds the ItemsSource watch that Unloaded removed. EnsureHooked sets it on the first hook,
    /// and this guard keeps Loaded from adding a second one.
    /// </summary>
    private static void EnsureItemsSourceChangedHandler(ListBox listBox)
    {
        if (GetItemsSourceChangedHandler(listBox) is not null)
        {
            return;
        }

        var descriptor = DependencyPropertyDescriptor.FromProperty(
            ListBox.ItemsSourceProperty,
            typeof(ItemsControl));
        EventHandler handler = (_, _) => OnListBoxItemsSourceChanged(listBox);
        descriptor.AddValueChanged(listBox, handler);
        SetItemsSourceChangedHandler(listBox, handler);
    }

    /// <summary>
    /// A new ItemsSource can make list items visible for the first time, so group membership and
    /// anchor seeding run again, and the selection is re-applied once layout has run.
    /// </summary>
    private static void OnListBoxItemsSourceChanged(ListBox listBox)
    {
        var synchronizedItems = GetSynchronizedSelectedItems(listBox);
        if (synchronizedItems is not null)
        {
            RegisterListBox(synchronizedItems, listBox);
        }

        LogSelectionSynchronization(
            listBox,
            synchronizedItems,
            "items-source-changed",
            "queuedVmToControl=true");
        SyncControlFromCurrentList(listBox, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The anchor is applied immediately while the selection is applied later, so the anchor only
    /// lands if the item is already in Items.
    /// </summary>
    private static void SyncControlFromCurrentList(ListBox listBox, DispatcherPriority priority)
    {
        var synchronizedItems = GetSynchronizedSelectedItems(listBox);
        if (synchronizedItems is null)
        {
            return;
        }

        QueueSynchronizedSelectionApplication(listBox, synchronizedItems, priority);
        ApplySharedAnchorToListBox(listBox, GetSharedAnchorRequest(synchronizedItems));
    }

    /// <summary>
    /// Everything here, including building the message, is skipped unless verbose logging is
    /// enabled. A missing list is logged as a count of -1.
    /// </summary>
    private static void LogSelectionSynchronization(
        ListBox listBox,
        IList? synchronizedItems,
        string action,
        string details)
    {
        if (!InteractionDebugLogger.IsVerboseEnabled)
        {
            return;
        }

        InteractionDebugLogger.WriteVerbose(
            nameof(ListBoxSelectionSynchronization),
            $"action={action} " +
            $"listBox=\"{InteractionDebugLogger.Escape(DescribeListBox(listBox))}\" " +
            $"writeBackEnabled={GetIsSelectionWriteBackEnabled(listBox)} " +
            $"selectionMode={listBox.SelectionMode} " +
            $"items={listBox.Items.Count} selected={listBox.SelectedItems.Count} " +
            $"synchronizedItems={synchronizedItems?.Count ?? -1} {details}");
    }

    /// <summary>
    /// Logs the requested and current anchor as version and index within this ListBox. An absent
    /// request, anchor, or an item not in Items shows as -1.
    /// </summary>
    private static void LogAnchorSynchronization(
        ListBox listBox,
        IList? synchronizedItems,
        string action,
        SelectionAnchorRequest? request,
        string? details)
    {
        if (!InteractionDebugLogger.IsVerboseEnabled)
        {
            return;
        }

        var currentAnchor = synchronizedItems is null
            ? null
            : GetSharedAnchorRequest(synchronizedItems);
        var requestedIndex = request is { } requested
            ? listBox.Items.IndexOf(requested.Item)
            : -1;
        var currentIndex = currentAnchor is { } current
            ? listBox.Items.IndexOf(current.Item)
            : -1;

        InteractionDebugLogger.WriteVerbose(
            nameof(ListBoxSelectionSynchronization),
            $"action={action} listBox=\"{InteractionDebugLogger.Escape(DescribeListBox(listBox))}\" " +
            $"requestedVersion={request?.Version ?? -1} " +
            $"requestedIndex={requestedIndex} " +
            $"currentVersion={currentAnchor?.Version ?? -1} " +
            $"currentIndex={currentIndex} {details}");
    }

    /// <summary>
    /// Produces "ancestor.name#hash". For example, "Grid.unnamed#0001A2F3" when the ListBox has no
    /// name and its nearest named-or-typed visual ancestor is an unnamed Grid; the hash is printed
    /// as 8 hex digits.
    /// </summary>
    private static string DescribeListBox(ListBox listBox)
    {
        var listBoxName = string.IsNullOrWhiteSpace(listBox.Name) ? "unnamed" : listBox.Name;
        // The walk starts at the parent: from the ListBox itself it would only find the ListBox.
        var ancestor = System.Windows.Media.VisualTreeHelper.GetParent(listBox).FindAncestorOrSelf<FrameworkElement>();
        var ancestorName = ancestor is not null && !string.IsNullOrWhiteSpace(ancestor.Name)
            ? ancestor.Name
            : ancestor?.GetType().Name ?? "none";

        // The HashCode disambiguates a hidden tab from its visible replacement
        // without logging binding values, file paths, or customer names.
        return $"{ancestorName}.{listBoxName}#{listBox.GetHashCode():X8}";
    }

    /// <summary>
    /// Logs at most four entries, by type name only, joined with "|". Five added rows of type Row
    /// log as "Row|Row|Row|Row".
    /// </summary>
    private static string DescribeSyncItems(System.Collections.IEnumerable items)
    {
        var descriptions = new List<string>(capacity: 4);
        foreach (var item in items)
        {
            descriptions.Add(item is null ? "null" : item.GetType().Name);
            if (descriptions.Count >= 4)
            {
                break;
            }
        }

        return InteractionDebugLogger.Escape(string.Join("|", descriptions));
    }

    /// <summary>
    /// The private attached properties below keep per-control state on the ListBox itself, so this
    /// static class needs no dictionary keyed by control.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(false));

    private static readonly DependencyProperty DirectSelectionInputRequestProperty =
        DependencyProperty.RegisterAttached(
            "DirectSelectionInputRequest",
            typeof(DirectSelectionInputRequest),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(null));

    private static readonly DependencyProperty CollectionChangedHandlerProperty =
        DependencyProperty.RegisterAttached(
            "CollectionChangedHandler",
            typeof(NotifyCollectionChangedEventHandler),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(null));

    private static readonly DependencyProperty ItemsSourceChangedHandlerProperty =
        DependencyProperty.RegisterAttached(
            "ItemsSourceChangedHandler",
            typeof(EventHandler),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(null));

    /// <summary>
    /// Guards EnsureHooked. Nothing in this class resets it, so each ListBox is hooked for its
    /// lifetime.
    /// </summary>
    private static readonly DependencyProperty IsHookedProperty =
        DependencyProperty.RegisterAttached(
            "IsHooked",
            typeof(bool),
            typeof(ListBoxSelectionSynchronization),
            new PropertyMetadata(false));

    /// <summary>
    /// Serializes every read and write of the groups: their member lists and their anchors.
    /// </summary>
    private static readonly Lock GroupGate = new();

    // The weak table keeps the cross-ListBox invariant tied to the exact
    // synchronized collection instance. No shared-state event is retained.
    private static readonly ConditionalWeakTable<IList, SynchronizationGroup> GroupTable = new();

    // The anchor belongs to the collection, not to any particular control. Its
    // mutable fields are accessed only while GroupGate is held. WeakReferences
    // preserve control lifetime; the timestamp and version order the projection.
    private sealed class SynchronizationGroup
    {
        public readonly SelectionAnchorState Anchor = new();
        /// <summary>
        /// Weak references let a ListBox that is never unloaded still be collected; dead entries
        /// are pruned on registration, removal and broadcast.
        /// </summary>
        public readonly List<WeakReference<ListBox>> ListBoxes = [];
    }

    /// <summary>
    /// Reference identity matters for this record. BeginDirectSelectionInput compares instances,
    /// not values, to tell one gesture's request from the next.
    /// </summary>
    private sealed record DirectSelectionInputRequest(bool ReplacesSharedSelection);
}
