using System;

namespace Qualarix.Design;

using System.IO;
using System.Windows;
using Theming;

/// <summary>
/// Provides design resources for the application, including theme support and
/// resource management for supported <see cref="QualarixApp"/>.
/// </summary>
public sealed class DesignResources : ResourceDictionary
{
    private Uri? _lightThemeSource;
    private Uri? _darkThemeSource;
    private Uri? _highContrastThemeSource;
    private QualarixApp? _app;
    private WindowMaterial _material;
    private static readonly Uri TokensUri = new("pack://application:,,,/Qualarix.Design;component/Themes/Tokens.xaml");
    private static readonly Uri StylesUri = new("pack://application:,,,/Qualarix.Design;component/Themes/Styles.xaml");

    /// <summary>
    /// Initializes a new instance of the <see cref="DesignResources"/> class.
    /// </summary>
    public DesignResources()
    {
        // Slot 0 is kept for the theme dictionary, which ApplyTheme replaces by index, so Tokens
        // and Styles must stay after it at indexes 1 and 2.
        MergedDictionaries.Add(new ResourceDictionary());
        MergedDictionaries.Add(new() { Source = TokensUri });
        MergedDictionaries.Add(new() { Source = StylesUri });
        ThemeManager.Register(this);
    }

    /// <summary>
    /// Gets or sets the Qualarix app whose theme extension should be used.
    /// </summary>
    public QualarixApp? App
    {
        get => _app;
        set
        {
            // ThemeDictionaries.App and the preference are set before ApplyTheme, so the rebuilt
            // dictionary uses this app's extensions and resolved theme.
            _app = value;
            ThemeDictionaries.App = value;
            ThemeManager.Preference = QualarixAppAppearance.Get(value);
            ApplyTheme(ThemeManager.ActualTheme);
        }
    }

    /// <summary>
    /// Gets or sets the material currently applied to top-level windows.
    /// </summary>
    public WindowMaterial Material
    {
        get => _material;
        set
        {
            // Open windows pick up the new material only on their next frame update, when the
            // source is initialized or the theme changes.
            _material = value;
            ThemeDictionaries.Material = value;
        }
    }

    /// <summary>
    /// Gets or sets the source for the light theme extension.
    /// </summary>
    public Uri? LightThemeSource
    {
        get => _lightThemeSource;
        set => SetExtension(ref _lightThemeSource, AppTheme.Light, value);
    }

    /// <summary>
    /// Gets or sets the source for the dark theme extension.
    /// </summary>
    public Uri? DarkThemeSource
    {
        get => _darkThemeSource;
        set => SetExtension(ref _darkThemeSource, AppTheme.Dark, value);
    }

    /// <summary>
    /// Gets or sets the source for the high contrast theme extension.
    /// </summary>
    public Uri? HighContrastThemeSource
    {
        get => _highContrastThemeSource;
        set => SetExtension(ref _highContrastThemeSource, AppTheme.HighContrast, value);
    }

    internal void ApplyTheme(AppTheme theme) =>
        MergedDictionaries[0] = ThemeDictionaries.Create(theme);

    private void SetExtension(ref Uri? field, AppTheme theme, Uri? value)
    {
        field = value;
        ThemeDictionaries.SetExtension(theme, value);
        // Only the visible theme is rebuilt. The other themes get the stored extension when
        // ThemeDictionaries creates them later.
        if (ThemeManager.ActualTheme == theme) ApplyTheme(theme);
    }
}
