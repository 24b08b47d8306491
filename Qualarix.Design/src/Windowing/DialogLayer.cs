using System.Windows;
using System.Windows.Controls;

namespace Qualarix.Design.Windowing;

/// <summary>
/// Identifies full-bleed overlay and scrim layers for <see cref="AppWindow"/>.
/// </summary>
public static class DialogLayer
{
    /// <summary>
    /// Identifies the IsOverlay attached property.
    /// </summary>
    public static readonly DependencyProperty IsOverlayProperty =
        DependencyProperty.RegisterAttached(
            "IsOverlay",
            typeof(bool),
            typeof(DialogLayer),
            new PropertyMetadata(false));

    /// <summary>
    /// Identifies the IsScrim attached property.
    /// </summary>
    public static readonly DependencyProperty IsScrimProperty =
        DependencyProperty.RegisterAttached(
            "IsScrim",
            typeof(bool),
            typeof(DialogLayer),
            new PropertyMetadata(false));

    /// <summary>
    /// Gets whether an element participates in the overlay layer.
    /// </summary>
    public static bool GetIsOverlay(DependencyObject element) =>
        element is not null && (bool)element.GetValue(IsOverlayProperty);

    /// <summary>
    /// Sets whether an element participates in the overlay layer.
    /// </summary>
    public static void SetIsOverlay(DependencyObject element, bool value) =>
        element.SetValue(IsOverlayProperty, value);

    /// <summary>
    /// Gets whether an element should span the entire dialog host.
    /// </summary>
    public static bool GetIsScrim(DependencyObject element) =>
        element is not null && (bool)element.GetValue(IsScrimProperty);

    /// <summary>
    /// Sets whether an element should span the entire dialog host.
    /// </summary>
    public static void SetIsScrim(DependencyObject element, bool value) =>
        element.SetValue(IsScrimProperty, value);
}
