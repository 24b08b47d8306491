/*
 * Hosts a chromeless window whose native frame follows the resolved theme. Once the window has a
 * handle, ApplyFrame asks WindowFrame for a dark or light caption and the requested material, and
 * stores the material it actually got in the read-only ActualMaterial. This repeats on every
 * ThemeManager.ActualThemeChanged until the window closes.
 */
using Qualarix.Design.Theming;

namespace Qualarix.Design.Windowing;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

/// <summary>
/// Provides a themed window that uses a chromeless window layout with native
/// caption buttons and support for application window management.
/// </summary>
[TemplatePart(Name = DialogHostPartName, Type = typeof(Grid))]
public class AppWindow : ControlzEx.WindowChromeWindow
{
    internal const string DialogHostPartName = "PART_DialogHost";
    /// <summary>
    /// Read-only to callers; it stays Porcelain until ApplyFrame or
    /// SetMaterialForOffscreenRendering writes it.
    /// </summary>
    private static readonly DependencyPropertyKey ActualMaterialPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(ActualMaterial),
            typeof(WindowMaterial),
            typeof(AppWindow),
            new(WindowMaterial.Porcelain));

    /// <summary>
    /// Identifies the ActualMaterial dependency property.
    /// </summary>
    public static readonly DependencyProperty ActualMaterialProperty =
        ActualMaterialPropertyKey.DependencyProperty;

    /// <summary>
    /// True only between OnSourceInitialized and OnClosed, the span in which the window has an HWND
    /// for the DWM calls.
    /// </summary>
    private bool _isSourceInitialized;

    static AppWindow() =>
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(AppWindow),
            new FrameworkPropertyMetadata(typeof(AppWindow)));

    /// <summary>
    /// Initializes a new instance of the <see cref="AppWindow"/> class.
    /// </summary>
    public AppWindow()
    {
        // This is a resource reference rather than a fixed style, so the type-keyed style is
        // looked up again when theme dictionaries are swapped.
        SetResourceReference(StyleProperty, typeof(AppWindow));
        UseNativeCaptionButtons = false;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
    }

    internal Grid? DialogHost { get; private set; }

    /// <summary>
    /// Gets the material actually applied to the Windows frame.
    /// </summary>
    public WindowMaterial ActualMaterial
    {
        get => (WindowMaterial)GetValue(ActualMaterialProperty);
        private set => SetValue(ActualMaterialPropertyKey, value);
    }

    /// <summary>
    /// Sets the reported material without calling WindowFrame.
    /// </summary>
    internal void SetMaterialForOffscreenRendering(WindowMaterial material) =>
        ActualMaterial = material;

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Null when the template has no part of that name or the part is not a Grid.
        DialogHost = GetTemplateChild(DialogHostPartName) as Grid;
    }

    /// <inheritdoc />
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _isSourceInitialized = true;
        WindowIconExtensions.TryApplyCurrentModuleIcon(this);
        // The event is static, so OnClosed removes the handler; otherwise a closed window would
        // stay reachable and keep reacting to theme changes.
        ThemeManager.ActualThemeChanged += OnActualThemeChanged;
        ApplyFrame();
    }

    /// <inheritdoc />
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        if (_isSourceInitialized)
        {
            WindowFrame.UseSystemBorder(this);
        }
    }

    /// <inheritdoc />
    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);

        if (_isSourceInitialized)
        {
            WindowFrame.UseSystemBorder(this);
        }
    }

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        _isSourceInitialized = false;
        ThemeManager.ActualThemeChanged -= OnActualThemeChanged;
        base.OnClosed(e);
    }

    private void OnActualThemeChanged(object? sender, EventArgs e) => ApplyFrame();

    private void ApplyFrame()
    {
        if (!_isSourceInitialized) return;
        // The caption is dark only when this window's resolved theme is Dark; Light and
        // HighContrast both get the light frame.
        WindowFrame.Apply(this, ThemeScope.GetActualTheme(this) == Theming.AppTheme.Dark);
        // The granted material can differ from the requested one; for example, Glass comes back as
        // Porcelain when transparency is unavailable.
        ActualMaterial = WindowFrame.ApplyMaterial(this, ThemeDictionaries.Material);
    }
}
