using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Qualarix.Design.Theming;

/// <summary>
/// Resolves the theme in force from the preference, the Windows app mode (light or dark) and high
/// contrast, and re-applies it to every registered <see cref="DesignResources"/> when any of them
/// changes.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Held weakly, so a dictionary that is no longer used is not kept alive by registering.
    /// </summary>
    private static readonly List<WeakReference<DesignResources>> Registered = [];
    private static ThemePreference _preference;
    private static Dispatcher? _dispatcher;

    /// <summary>
    /// Raised on the UI thread after the registered dictionaries have the new theme.
    /// </summary>
    public static event EventHandler? ActualThemeChanged;

    public static AppTheme ActualTheme { get; private set; } = Resolve(ThemePreference.System);

    /// <summary>
    /// System follows Windows; Light and Dark force one. High contrast wins over every preference.
    /// </summary>
    public static ThemePreference Preference
    {
        get => _preference;
        set
        {
            _preference = value;
            Update();
        }
    }

    public static void Register(DesignResources resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        Registered.RemoveAll(reference => !reference.TryGetTarget(out _));
        Registered.Add(new WeakReference<DesignResources>(resources));
        if (_dispatcher is null)
        {
            // Windows reports setting changes on its own thread; they are handled on the thread
            // that registered the first dictionary, the UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
        }

        // Slot 0 is filled at once, so a dictionary without App still has the theme's colours.
        resources.ApplyTheme(ActualTheme);
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // The app mode lives under Personalize, which Windows announces as a General change.
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color)
        {
            _dispatcher?.BeginInvoke(Update);
        }
    }

    private static void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.HighContrast))
        {
            _dispatcher?.BeginInvoke(Update);
        }
    }

    private static void Update()
    {
        var theme = Resolve(_preference);
        if (theme == ActualTheme) return;

        ActualTheme = theme;
        foreach (var reference in Registered.ToArray())
        {
            if (reference.TryGetTarget(out var resources)) resources.ApplyTheme(theme);
        }

        ActualThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    private static AppTheme Resolve(ThemePreference preference)
    {
        if (SystemParameters.HighContrast) return AppTheme.HighContrast;
        return preference switch
        {
            ThemePreference.Light => AppTheme.Light,
            ThemePreference.Dark => AppTheme.Dark,
            _ => IsSystemDark() ? AppTheme.Dark : AppTheme.Light,
        };
    }

    private static bool IsSystemDark()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var personalize = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // Only an explicit 0 means dark apps; a missing key (older Windows) means light.
        return personalize?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }
}
