// Stands in for ControlzEx.WindowChromeWindow from the ControlzEx package, which is not served
// here. It keeps only the member Qualarix.Design's AppWindow sets (UseNativeCaptionButtons) and
// does the work with WPF's own System.Windows.Shell.WindowChrome.

using System.Windows;
using System.Windows.Shell;

namespace ControlzEx;

/// <summary>
/// A window whose client area covers the whole frame: the system title bar is gone, the resize
/// borders and the DWM frame (shadow, snap) stay. With <see cref="UseNativeCaptionButtons"/> off
/// the window draws no caption buttons of its own, so the content supplies them.
/// </summary>
public class WindowChromeWindow : Window
{
    public static readonly DependencyProperty UseNativeCaptionButtonsProperty =
        DependencyProperty.Register(
            nameof(UseNativeCaptionButtons),
            typeof(bool),
            typeof(WindowChromeWindow),
            new PropertyMetadata(true, (d, _) => ((WindowChromeWindow)d).ApplyChrome()));

    public WindowChromeWindow() => ApplyChrome();

    /// <summary>
    /// Whether DWM draws its minimize, maximize and close buttons over the client area.
    /// </summary>
    public bool UseNativeCaptionButtons
    {
        get => (bool)GetValue(UseNativeCaptionButtonsProperty);
        set => SetValue(UseNativeCaptionButtonsProperty, value);
    }

    private void ApplyChrome()
    {
        var captionHeight = SystemParameters.WindowCaptionHeight;
        // Caption height 0 leaves dragging to the content. A one-pixel glass edge keeps the DWM
        // shadow; native buttons need glass under the whole caption strip to be drawn at all.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            GlassFrameThickness = UseNativeCaptionButtons ? new Thickness(0, captionHeight, 0, 0) : new Thickness(1),
            UseAeroCaptionButtons = UseNativeCaptionButtons,
        });
    }
}
