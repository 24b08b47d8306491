namespace Qualarix.Design.Controls;

/// <summary>
/// A card that holds settings rows under a description line.
/// </summary>
public class SettingsGroup : ItemsControl
{
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsGroup));

    static SettingsGroup() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsGroup), new FrameworkPropertyMetadata(typeof(SettingsGroup)));

    public string? Description
    {
        get => (string?)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
}
