using System;
using System.Collections.Generic;
using System.Windows;

namespace Qualarix.Design.Theming;

/// <summary>
/// Builds the theme dictionary that DesignResources keeps in slot 0: the colours of one theme with
/// the app's extension for that theme merged over them.
/// </summary>
public static class ThemeDictionaries
{
    /// <summary>
    /// Extensions are kept per theme, so one set while another theme is shown is applied when its
    /// theme is created later.
    /// </summary>
    private static readonly Dictionary<AppTheme, Uri> Extensions = [];

    /// <summary>
    /// The app whose resources are in use.
    /// </summary>
    public static QualarixApp? App { get; set; }

    /// <summary>
    /// The material AppWindow applies to its frame.
    /// </summary>
    public static WindowMaterial Material { get; set; }

    public static ResourceDictionary Create(AppTheme theme)
    {
        var dictionary = new ResourceDictionary();
        dictionary.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Qualarix.Design;component/Themes/{theme}.xaml")
        });
        // Later merged dictionaries win, so the extension overrides the theme's own keys.
        if (Extensions.TryGetValue(theme, out var extension))
        {
            dictionary.MergedDictionaries.Add(new ResourceDictionary { Source = extension });
        }

        return dictionary;
    }

    public static void SetExtension(AppTheme theme, Uri? source)
    {
        if (source is null) Extensions.Remove(theme);
        else Extensions[theme] = source;
    }
}
