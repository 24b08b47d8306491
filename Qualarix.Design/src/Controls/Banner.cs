/*
 * Declares the dependency properties that a Banner template binds to. The control has no logic of
 * its own, and its look comes from the default style keyed to its type.
 */
namespace Qualarix.Design.Controls;

/// <summary>
/// An inline status bar: a severity icon and colour strip, Title and Message laid out by
/// BannerTextPanel, and an optional Action (usually a button). Collapsed while IsOpen is false.
/// </summary>
public class Banner : Control
{
    /// <summary>
    /// Defaults to false, so a new banner stays closed until IsOpen is set.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Banner), new PropertyMetadata(false));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(Banner));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(Banner));

    /// <summary>
    /// Informational is the severity used when none is set.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(BannerSeverity), typeof(Banner), new PropertyMetadata(BannerSeverity.Informational));

    /// <summary>
    /// Typed as object, so any content the template can present may be set here.
    /// </summary>
    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.Register(nameof(Action), typeof(object), typeof(Banner));

    /// <summary>
    /// Without this override the control would take Control's style instead of Banner's own.
    /// </summary>
    static Banner() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Banner), new FrameworkPropertyMetadata(typeof(Banner)));

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public BannerSeverity Severity
    {
        get => (BannerSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public object? Action
    {
        get => GetValue(ActionProperty);
        set => SetValue(ActionProperty, value);
    }
}
