using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Qualarix.UI.VisualTree;

/// <summary>
/// Walks the visual tree from one element, down to a descendant or up to an ancestor.
/// </summary>
public static class VisualTreeExtensions
{
    /// <summary>
    /// Searches breadth first, so the outermost match wins, e.g. an ItemsControl's own
    /// ScrollViewer rather than one inside an item template.
    /// </summary>
    public static T? FindDescendant<T>(this DependencyObject root)
        where T : DependencyObject
    {
        ArgumentNullException.ThrowIfNull(root);

        var pending = new Queue<DependencyObject>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            // Only visuals have visual children; content elements such as a Run end the branch.
            if (current is not (Visual or Visual3D))
            {
                continue;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child is T match)
                {
                    return match;
                }

                pending.Enqueue(child);
            }
        }

        return null;
    }

    /// <summary>
    /// Null-safe, because callers pass an event's OriginalSource cast with as. The walk starts
    /// with the element itself.
    /// </summary>
    public static T? FindAncestorOrSelf<T>(this DependencyObject? element)
        where T : DependencyObject
    {
        for (var current = element; current is not null; current = GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// A click on text can come from a Run, which is not a Visual: VisualTreeHelper throws for
    /// it, so its logical parent is taken instead.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject element) =>
        element is Visual or Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
