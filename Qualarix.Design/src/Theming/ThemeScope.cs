using System.Windows;

namespace Qualarix.Design.Theming;

/// <summary>
/// A per-view theme override: an element with RequestedTheme Light or Dark shows that theme for
/// itself and everything inside it, whatever the app's theme.
/// </summary>
public static class ThemeScope
{
    public static readonly DependencyProperty RequestedThemeProperty =
        DependencyProperty.RegisterAttached(
            "RequestedTheme",
            typeof(ElementTheme),
            typeof(ThemeScope),
            new FrameworkPropertyMetadata(ElementTheme.Default, FrameworkPropertyMetadataOptions.Inherits, OnRequestedThemeChanged));

    /// <summary>
    /// The theme dictionary this class merged into a scope root's resources, so it can be replaced.
    /// </summary>
    private static readonly DependencyProperty ScopeDictionaryProperty =
        DependencyProperty.RegisterAttached("ScopeDictionary", typeof(ResourceDictionary), typeof(ThemeScope));

    public static ElementTheme GetRequestedTheme(DependencyObject element) =>
        (ElementTheme)element.GetValue(RequestedThemeProperty);

    public static void SetRequestedTheme(DependencyObject element, ElementTheme value) =>
        element.SetValue(RequestedThemeProperty, value);

    /// <summary>
    /// The forced theme of the nearest scope, else the app's theme.
    /// </summary>
    public static AppTheme GetActualTheme(DependencyObject element) =>
        GetRequestedTheme(element) switch
        {
            ElementTheme.Light => AppTheme.Light,
            ElementTheme.Dark => AppTheme.Dark,
            _ => ThemeManager.ActualTheme,
        };

    private static void OnRequestedThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The value is inherited, so this runs for every descendant too; only the element where it
        // is set gets the dictionary, and its descendants find it by resource lookup.
        if (d is not FrameworkElement element) return;
        if (element.GetValue(ScopeDictionaryProperty) is ResourceDictionary previous)
        {
            element.Resources.MergedDictionaries.Remove(previous);
            element.ClearValue(ScopeDictionaryProperty);
        }

        if (element.ReadLocalValue(RequestedThemeProperty) == DependencyProperty.UnsetValue
            || (ElementTheme)e.NewValue == ElementTheme.Default) return;

        var dictionary = ThemeDictionaries.Create(GetActualTheme(element));
        element.Resources.MergedDictionaries.Add(dictionary);
        element.SetValue(ScopeDictionaryProperty, dictionary);
    }
}
