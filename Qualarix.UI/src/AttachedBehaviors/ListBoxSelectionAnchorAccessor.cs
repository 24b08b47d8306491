/*
 * Reads and writes a ListBox's selection anchor and last-action item through non-public members
 * that are looked up once by reflection, any of which may be null. Each accessor tries its members
 * in a fixed order and moves to the next one when a member is absent, not writable or yields
 * nothing. Reading unwraps an ItemInfo or WeakReference into the data item, and writing wraps the
 * item in the matching form. The caught reflection exceptions end as a null or false result rather
 * than reaching the caller.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Qualarix.UI.AttachedBehaviors;

/// <summary>
/// Reads and writes the <see cref="ListBox"/> selection anchor through reflection.
/// Those members are not exposed publicly and differ across framework versions, so every access stays here.
/// </summary>
internal static class ListBoxSelectionAnchorAccessor
{
    /// <summary>
    /// NonPublic lets the lookups find internal and private members, and Public keeps a member
    /// resolvable if it is public.
    /// </summary>
    private const BindingFlags InstanceFlags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Static readonly lookups run once at type initialization; a null here means the member was
    /// not found, and every use guards with ?. or a null check.
    /// </summary>
    private static readonly PropertyInfo? AnchorItemProperty =
        typeof(ListBox).GetProperty("AnchorItem", InstanceFlags);

    // Holds an ItemInfo where present.
    private static readonly PropertyInfo? AnchorItemInternalProperty =
        typeof(ListBox).GetProperty("AnchorItemInternal", InstanceFlags);

    private static readonly PropertyInfo? LastActionItemProperty =
        typeof(ListBox).GetProperty("LastActionItem", InstanceFlags);

    private static readonly FieldInfo? AnchorItemField =
        typeof(ListBox).GetField("_anchorItem", InstanceFlags);

    private static readonly FieldInfo? LastActionItemField =
        typeof(ListBox).GetField("_lastActionItem", InstanceFlags);

    // ItemInfo NewItemInfo(object? data, DependencyObject? container, int itemIndex).
    private static readonly MethodInfo? NewItemInfoMethod =
        typeof(System.Windows.Controls.ItemsControl).GetMethod(
            "NewItemInfo",
            InstanceFlags,
            binder: null,
            types: new[] { typeof(object), typeof(DependencyObject), typeof(int) },
            modifiers: null);

    /// <summary>
    /// Sources are tried as ItemInfo property, then AnchorItem property, then the _anchorItem
    /// field. The first non-null raw value wins even if unwrapping it gives null, so later sources
    /// are not consulted in that case.
    /// </summary>
    public static object? TryGetAnchorItem(ListBox listBox)
    {
        ArgumentNullException.ThrowIfNull(listBox);

        try
        {
            // AnchorItemInternal (ItemInfo)を優先
            if (AnchorItemInternalProperty?.GetValue(listBox) is { } itemInfo)
            {
                return UnwrapItemInfo(itemInfo);
            }

            if (AnchorItemProperty?.GetValue(listBox) is { } viaProperty)
            {
                return UnwrapAnchorValue(viaProperty);
            }

            if (AnchorItemField?.GetValue(listBox) is { } viaField)
            {
                return UnwrapAnchorValue(viaField);
            }
        }
        catch (TargetInvocationException)
        {
            // Reflection wraps inner failures; treat as unavailable anchor.
        }
        catch (MemberAccessException)
        {
            // Private member moved or trimmed — fall back to null.
        }

        return null;
    }

    public static bool TrySetAnchorItem(ListBox listBox, object anchorItem, ListBoxItem? anchorContainer)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(anchorItem);

        try
        {
            // IndexOf returns the first match, so with duplicate items the ItemInfo records the
            // first position; an item not in Items returns false before anything is written.
            int index = listBox.Items.IndexOf(anchorItem);
            if (index < 0)
            {
                return false;
            }

            // AnchorItemInternal (ItemInfo) — writable path.
            if (AnchorItemInternalProperty?.CanWrite == true && NewItemInfoMethod is not null)
            {
                // A null ItemInfo from NewItemInfo is not an error; control falls through to the
                // AnchorItem property and then the field.
                if (NewItemInfoMethod.Invoke(listBox, new object?[] { anchorItem, anchorContainer, index }) is { } newInfo)
                {
                    AnchorItemInternalProperty.SetValue(listBox, newInfo);
                    return true;
                }
            }

            // This path is taken only when a container was supplied, even though only the data
            // item is written.
            if (anchorContainer is not null && AnchorItemProperty?.CanWrite == true)
            {
                AnchorItemProperty.SetValue(listBox, anchorItem);
                return true;
            }

            // The field is written only when its declared type is WeakReference, so the stored
            // anchor does not keep the item alive; any other field type ends in false.
            if (AnchorItemField?.FieldType == typeof(WeakReference))
            {
                AnchorItemField.SetValue(listBox, new WeakReference(anchorItem));
                return true;
            }
        }
        catch (TargetInvocationException)
        {
            // Ignore; the anchor stays unset.
        }
        catch (MemberAccessException)
        {
            // Ignore; the anchor stays unset.
        }
        catch (ArgumentException)
        {
            // Ignore; the anchor stays unset.
        }

        return false;
    }

    public static bool TrySetLastActionItem(ListBox listBox, ListBoxItem lastActionItem)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(lastActionItem);

        try
        {
            // Same order as the anchor setter: writable property first, then a WeakReference-typed
            // field, otherwise false.
            if (LastActionItemProperty?.CanWrite == true)
            {
                LastActionItemProperty.SetValue(listBox, lastActionItem);
                return true;
            }

            if (LastActionItemField?.FieldType == typeof(WeakReference))
            {
                LastActionItemField.SetValue(listBox, new WeakReference(lastActionItem));
                return true;
            }
        }
        catch (TargetInvocationException)
        {
            // Ignore; the last action item stays unset.
        }
        catch (MemberAccessException)
        {
            // Ignore; the last action item stays unset.
        }
        catch (ArgumentException)
        {
            // Ignore; the last action item stays unset.
        }

        return false;
    }

    private static object? UnwrapAnchorValue(object value)
    {
        // A collected target yields null here.
        if (value is WeakReference weak)
        {
            return weak.Target;
        }

        // A value of the ItemInfo property's type, or of the field's type when that property was
        // not found, is unwrapped as an ItemInfo; anything else is taken as the data item itself.
        Type? memberType = AnchorItemInternalProperty?.PropertyType ?? AnchorItemField?.FieldType;
        if (memberType is not null && memberType.IsInstanceOfType(value))
        {
            return UnwrapItemInfo(value);
        }

        return value;
    }

    private static object? UnwrapItemInfo(object itemInfo)
    {
        // ItemInfo exposes the data object as .Item.
        PropertyInfo? itemProperty = itemInfo.GetType().GetProperty("Item", InstanceFlags);
        // Item is looked up on the runtime type on every call; if it is absent the result is null.
        return itemProperty?.GetValue(itemInfo);
    }
}
