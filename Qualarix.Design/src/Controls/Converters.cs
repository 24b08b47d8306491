/*
 * Value converters for templates: a left indent from a TreeViewItem's nesting depth, a visibility
 * that hides on true, and a visibility keyed to whether a string is empty.
 */
namespace Qualarix.Design.Controls;

public sealed class TreeIndentConverter : IValueConverter
{
    public static TreeIndentConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The parameter is parsed as a number in invariant culture; a missing or unparsable one
        // gives a step of 16.
        double step = parameter is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p) ? p : 16;

        int depth = 0;

        // Each ancestor container that is a TreeViewItem adds one level, so an item two levels
        // deep with step 16 gets a left margin of 32.
        for (var parent = ItemsControl.ItemsControlFromItemContainer(value as TreeViewItem); parent is TreeViewItem grandparent; parent = ItemsControl.ItemsControlFromItemContainer(grandparent)) depth++;

        return new Thickness(depth * step, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null and any other value stay visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is Visibility visibility && visibility == Visibility.Collapsed;
}

public sealed class EmptyToVisibleConverter : IValueConverter
{
    public static EmptyToVisibleConverter Instance { get; } = new();

    /// <summary>
    /// Null and non-string values count as empty; the parameter "Inverse" swaps which case is
    /// visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => (string.IsNullOrEmpty(value as string) != (parameter as string == "Inverse")) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
