using System.Windows.Controls.Primitives;

namespace Qualarix.Design.Controls;

/// <summary>
/// An on/off switch. A click flips <see cref="IsOn"/> and bubbles as ButtonBase.Click, so an
/// enclosing clickable row sees it with the switch as OriginalSource. <see cref="Toggled"/> is
/// raised for every change of IsOn, also one made by code or a binding.
/// </summary>
public class ToggleSwitch : ButtonBase
{
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(
            nameof(IsOn),
            typeof(bool),
            typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOnChanged));

    public static readonly RoutedEvent ToggledEvent =
        EventManager.RegisterRoutedEvent(nameof(Toggled), RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(ToggleSwitch));

    static ToggleSwitch() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));

    public event RoutedEventHandler Toggled
    {
        add => AddHandler(ToggledEvent, value);
        remove => RemoveHandler(ToggledEvent, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    protected override void OnClick()
    {
        // SetCurrentValue keeps a binding on IsOn, so the owner can still put the bound value back
        // with UpdateTarget when it refuses the change.
        SetCurrentValue(IsOnProperty, !IsOn);
        base.OnClick();
    }

    private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ToggleSwitch)d).RaiseEvent(new RoutedEventArgs(ToggledEvent));
}
