/*
 * Shows modal notices and confirmations built in code. Both entry points go through ShowCore,
 * which puts a title bar, heading, wrapped body and right-aligned buttons into an AppWindow. It
 * then blocks in ShowDialog until the window closes, and returns true only when the primary button
 * was clicked. If the AccentButtonStyle resource cannot be found, a plain system MessageBox is
 * shown instead.
 */
using Qualarix.Design.Properties;

namespace Qualarix.Design.Windowing;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Provides centered message dialogs for application notifications and confirmations.
/// </summary>
public static class MessageWindow
{
    /// <summary>
    /// Shows a required message dialog.
    /// </summary>
    public static void Show(
        string title,
        string message,
        string? close = null,
        Window? owner = null) =>
        ShowCore(title, message, close ?? DesignStrings.Ok, primary: null, owner);

    /// <summary>
    /// Shows a confirmation dialog.
    /// </summary>
    public static bool Confirm(
        string title,
        string message,
        string confirm,
        string cancel,
        Window? owner = null) =>
        ShowCore(title, message, cancel, confirm, owner);

    /// <summary>
    /// A null primary means a single-button notice; close labels the cancel button in both cases.
    /// </summary>
    private static bool ShowCore(
        string title,
        string message,
        string close,
        string? primary,
        Window? owner)
    {
        // This branch is also taken when there is no Application, so the code below can use
        // Application.Current directly.
        if (Application.Current?.TryFindResource("AccentButtonStyle") is not Style accentButtonStyle)
        {
            var result = primary is null
                ? MessageBox.Show(message, title, MessageBoxButton.OK)
                : MessageBox.Show(message, title, MessageBoxButton.OKCancel);
            // The caller's button labels are not used here; a notice always returns false, and a
            // confirmation returns true only for OK.
            return result == MessageBoxResult.OK && primary is not null;
        }

        // The chrome title follows the owner or the main window, and the heading shows the message
        // title. An ownerless dialog stays topmost and appears in the taskbar so it cannot get
        // lost. A hidden owner cannot own it, so such a dialog counts as ownerless.
        var visibleOwner = owner is { IsVisible: true } ? owner : null;
        var window = new AppWindow
        {
            Title = owner?.Title ?? Application.Current.MainWindow?.Title ?? title,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = visibleOwner is null,
            WindowStartupLocation = visibleOwner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Owner = visibleOwner,
            Topmost = visibleOwner is null
        };

        // Only the primary button's handler sets this; closing through the close button, Escape or
        // the caption leaves it false.
        var confirmed = false;
        var heading = new TextBlock
        {
            Text = title,
            Margin = new Thickness(0d, 0d, 0d, 12d),
            TextWrapping = TextWrapping.Wrap
        };
        // These are resource references, so the text styles follow later theme swaps.
        heading.SetResourceReference(TextBlock.StyleProperty, "SubtitleTextStyle");

        var body = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440
        };
        body.SetResourceReference(TextBlock.StyleProperty, "BodyTextStyle");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0d, 24d, 0d, 0d);

        // The primary button is added first, so it sits left of the close button, and it takes
        // Enter through IsDefault.
        if (primary is not null)
        {
            var primaryButton = new Button
            {
                Content = primary,
                MinWidth = 96,
                Style = accentButtonStyle,
                IsDefault = true
            };
            primaryButton.Click += (_, _) =>
            {
                confirmed = true;
                window.Close();
            };
            buttons.Children.Add(primaryButton);
        }

        // Next to a primary button, the close button gets an 8-unit left gap and the plain style;
        // on its own, it takes the accent style and Enter.
        var closeButton = new Button
        {
            Content = close,
            MinWidth = 96,
            Margin = new Thickness(primary is null ? 0d : 8d, 0d, 0d, 0d),
            IsCancel = true,
            IsDefault = primary is null
        };
        if (primary is null) closeButton.Style = accentButtonStyle;
        closeButton.Click += (_, _) => window.Close();
        buttons.Children.Add(closeButton);

        var content = new StackPanel
        {
            Margin = new Thickness(24d, 8d, 24d, 24d),
            MinWidth = 320
        };
        content.Children.Add(heading);
        content.Children.Add(body);
        content.Children.Add(buttons);

        // Row 0 sizes to the TitleBar, and the star-sized row 1 holds the content.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.Children.Add(new TitleBar());
        Grid.SetRow(content, 1);
        layout.Children.Add(content);
        window.Content = layout;

        // Returns only after a click handler or the user closes the window, so confirmed is final
        // by then.
        _ = window.ShowDialog();
        return confirmed;
    }
}
