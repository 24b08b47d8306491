/*
 * Reads and writes the ListBox's non-public selection anchor and last-action item through
 * reflection members looked up once, when the type is initialized. Each member may resolve to
 * null, so every operation tries several candidates in a fixed order and reports failure by
 * returning null or false, not by throwing. Anchor values may come back wrapped in an item-info
 * object or in a WeakReference; the private unwrap helpers reduce them to the plain data item.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Qualarix.Design.Controls;

/// <summary>
/// Accesses WPF's private ListBox selection anchor, the item where Shift-range selection
/// starts. WPF exposes neither the property nor a setter in framework references, so this
/// copy, used by TreeListView, keeps one small reflection seam in one place instead.
/// </summary>
internal static class ListBoxSelectionAnchorAccessor
{
    private const BindingFlags InstanceFlags =
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    private static readonly PropertyInfo? AnchorItemProperty =
        typeof(ListBox).GetProperty("AnchorItem", InstanceFlags);

    private static readonly PropertyInfo? AnchorItemInternalProperty =
        typeof(ListBox).GetProperty("AnchorItemInternal", InstanceFlags);

    private static readonly PropertyInfo? LastActionItemProperty =
        typeof(ListBox).GetProperty("LastActionItem", InstanceFlags);

    private static readonly FieldInfo? AnchorItemField =
        typeof(ListBox).GetField("_anchorItem", InstanceFlags);

    private static readonly FieldInfo? LastActionItemField =
        typeof(ListBox).GetField("_lastActionItem", InstanceFlags);

    /// <summary>
    /// The method is matched by exact signature (item, container, index). If it is not found this
    /// stays null, and TrySetAnchorItem falls through to its other strategies.
    /// </summary>
    private static readonly MethodInfo? NewItemInfoMethod =
        typeof(ItemsControl).GetMethod(
            "NewItemInfo",
            InstanceFlags,
            null,
            [typeof(object), typeof(DependencyObject), typeof(int)],
            null);

    public static object? TryGetAnchorItem(ListBox listBox)
    {
        ArgumentNullException.ThrowIfNull(listBox);

        try {
            // The wrapped internal property is tried first. If it is null, the plain property is
            // tried, then the raw field, each time unwrapping whatever comes back.
            var anchorItem = AnchorItemInternalProperty?.GetValue(listBox);
            if (anchorItem is not null) {
                return UnwrapItemInfo(anchorItem);
            }

            var value = AnchorItemProperty?.GetValue(listBox);
            if (value is not null) {
                return UnwrapAnchorValue(value);
            }

            var fieldValue = AnchorItemField?.GetValue(listBox);
            return fieldValue is null ? null : UnwrapAnchorValue(fieldValue);
        }
        catch (TargetInvocationException) {
        }
        catch (MemberAccessException) {
        }

        return null;
    }

    public static bool TrySetAnchorItem(
        ListBox listBox,
        object anchorItem,
        ListBoxItem? anchorContainer)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(anchorItem);

        try {
            // The item must already be in Items. Its index is needed to build the item-info
            // wrapper, and an unknown item leaves the anchor untouched.
            var index = listBox.Items.IndexOf(anchorItem);
            if (index < 0) {
                return false;
            }

            // Strategy order is: build an item-info through NewItemInfo and store it; else set the
            // plain property, but only when a container was supplied; else store a WeakReference
            // in the field. The first strategy that succeeds returns true.
            if ((AnchorItemInternalProperty?.CanWrite ?? false) && NewItemInfoMethod is not null) {
                var itemInfo = NewItemInfoMethod.Invoke(
                    listBox,
                    [anchorItem, anchorContainer!, index]);
                if (itemInfo is not null) {
                    AnchorItemInternalProperty!.SetValue(listBox, itemInfo);
                    return true;
                }
            }

            if (anchorContainer is not null &&
                (AnchorItemProperty?.CanWrite ?? false)) {
                AnchorItemProperty!.SetValue(listBox, anchorItem);
                return true;
            }

            if (AnchorItemField?.FieldType == typeof(WeakReference)) {
                AnchorItemField.SetValue(listBox, new WeakReference(anchorItem));
                return true;
            }
        }
        catch (TargetInvocationException) {
        }
        catch (MemberAccessException) {
        }
        catch (ArgumentException) {
        }

        return false;
    }

    public static bool TrySetLastActionItem(ListBox listBox, ListBoxItem lastActionItem)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(lastActionItem);

        try {
            // The writable property is preferred. The field is written only when it is typed
            // exactly as WeakReference, matching how TryGetAnchorItem reads it back.
            if (LastActionItemProperty?.CanWrite ?? false) {
                LastActionItemProperty!.SetValue(listBox, lastActionItem);
                return true;
            }

            if (LastActionItemField?.FieldType == typeof(WeakReference)) {
                LastActionItemField.SetValue(listBox, new WeakReference(lastActionItem));
                return true;
            }
        }
        catch (TargetInvocationException) {
        }
        catch (MemberAccessException) {
        }
        catch (ArgumentException) {
        }

        return false;
    }

    private static object? UnwrapAnchorValue(object value)
    {
        if (value is WeakReference weakReference) {
            // A WeakReference whose target has been collected yields null, the same as having no
            // anchor.
            return weakReference.Target;
        }

        var valueType = AnchorItemInternalProperty?.PropertyType ?? AnchorItemField?.FieldType;
        // Only values of the item-info type are unwrapped. Anything else is treated as the item
        // itself.
        return valueType?.IsInstanceOfType(value) == true ? UnwrapItemInfo(value) : value;
    }

    private static object? UnwrapItemInfo(object itemInfo)
        => itemInfo.GetType().GetProperty("Item", InstanceFlags)?.GetValue(itemInfo);
}
