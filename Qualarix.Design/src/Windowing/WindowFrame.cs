/*
 * Wraps the DWM calls for a window's native frame. Apply sets immersive dark mode and, on Windows
 * 11, sets the caption color and the system border. ApplyMaterial decides whether Glass can be
 * honoured and, on 22H2 or later, switches between an acrylic backdrop over a transparent client
 * area with the frame extended into it, and an opaque one. Without an HWND the DWM calls are
 * skipped, and DWM result codes are discarded.
 */
namespace Qualarix.Design.Windowing;

using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Interop;
using Microsoft.Win32;
using Theming;
using static Interop.DwmApi;

/// <summary>
/// Applies Windows Desktop Window Manager settings that match Qualarix.Design's
/// resolved light or dark theme.
/// </summary>
internal static class WindowFrame
{
    private static bool IsFrameColorSupported =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000 /* Windows 11 */);

    public static void Apply(Window window, bool useDarkMode)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;

        var enabled = useDarkMode ? 1 : 0;
        _ = DwmSetWindowAttribute(handle, DwmWindowAttribute.UseImmersiveDarkMode, ref enabled, sizeof(int));

        // The same flag is also written under the attribute id that builds before 20H1 read; its
        // result is discarded like the first.
        _ = DwmSetWindowAttribute(
            handle, DwmWindowAttribute.UseImmersiveDarkModeBefore20H1, ref enabled, sizeof(int));

        if (!IsFrameColorSupported) return;

        var captionColor = DwmColorNone;
        _ = DwmSetWindowAttribute(handle, DwmWindowAttribute.CaptionColor, ref captionColor, sizeof(int));
        UseSystemBorder(window);
    }

    public static WindowMaterial ApplyMaterial(Window window, WindowMaterial requested)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Glass falls back to Porcelain on builds older than 22H2, in high contrast, or when
        // transparency is turned off; the returned value is what AppWindow reports.
        var actual = requested == WindowMaterial.Glass && !IsGlassAvailable()
            ? WindowMaterial.Porcelain
            : requested;

        // Without a handle or on older builds nothing is applied, but the resolved material is
        // still returned.
        if (handle == IntPtr.Zero ||
            !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621 /* Windows 11 22H2 */))
        {
            return actual;
        }

        var acrylic = actual == WindowMaterial.Glass;
        if (PresentationSource.FromVisual(window) is HwndSource { CompositionTarget: { } target })
        {
            target.BackgroundColor = acrylic ? Colors.Transparent :
                SystemColors.WindowColor;
        }

        // The non-acrylic path resets both the composition background and the frame margins, which
        // undoes an earlier Glass state.
        var margins = acrylic ? Margins.ExtendToClientArea() : Margins.None();
        _ = DwmExtendFrameIntoClientArea(handle, ref margins);

        // DWMSBT_TRANSIENTWINDOW (3) is the acrylic backdrop; DWMSBT_NONE (1) is none.
        var backdrop = (int)(acrylic ? SystemBackdropType.TransientWindow : SystemBackdropType.None);
        _ = DwmSetWindowAttribute(
            handle, DwmWindowAttribute.SystemBackdropType, ref backdrop, sizeof(int));

        return actual;
    }

    private static bool IsGlassAvailable()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621) ||
            SystemParameters.HighContrast)
        {
            return false;
        }

        using var personalize = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing key or a non-integer value counts as transparency enabled; only an integer 0
        // turns glass off.
        return personalize?.GetValue("EnableTransparency") is not int enabled || enabled != 0;
    }

    /// <summary>
    /// Uses Windows 11's OS-owned active/inactive border color.
    /// </summary>
    public static void UseSystemBorder(Window window)
    {
        if (!IsFrameColorSupported) return;

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;

        var borderColor = DwmColorDefault;
        _ = DwmSetWindowAttribute(handle, DwmWindowAttribute.BorderColor, ref borderColor, sizeof(int));
    }
}
