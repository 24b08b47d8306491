using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Qualarix.Design.Controls;

/// <summary>
/// A settings card: Content is the title, <see cref="Description"/> a line under it, and the child
/// element (<see cref="Action"/>) the control at its end. The row is a button, so a Click handler
/// makes it clickable; clicks of a switch inside it bubble to the same handler.
/// </summary>
[ContentProperty(nameof(Action))]
public class SettingsRow : ButtonBase
{
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsRow));

    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.Register(nameof(Action), typeof(object), typeof(SettingsRow));

    static SettingsRow() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsRow), new FrameworkPropertyMetadata(typeof(SettingsRow)));

    public string? Description
    {
        get => (string?)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? Action
    {
        get => GetValue(ActionProperty);
        set => SetValue(ActionProperty, value);
    }
}
