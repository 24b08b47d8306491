namespace Qualarix.Design.Windowing;

using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Interop;

/// <summary>
/// Gives windows the icon of the executable they run in, so the taskbar, Alt+Tab and the tray show
/// the same picture as Explorer.
/// </summary>
public static class WindowIconExtensions
{
    /// <summary>
    /// The compilers store the &lt;ApplicationIcon&gt; as icon group 32512, and the app host copies
    /// it from the assembly, so this id is the program's own icon.
    /// </summary>
    private const nint ApplicationIconId = 32512;

    /// <summary>
    /// Sets the icon of the process's own executable unless the window already has one. Returns
    /// false when there is no such icon (or not on Windows), leaving the window as it was.
    /// </summary>
    public static bool TryApplyCurrentModuleIcon(this Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.Icon is not null) return false;

        var icon = LoadModuleIcon(0);
        if (icon == 0) return false;

        // The pixels are copied, so the shared icon handle is not needed afterwards.
        window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        return true;
    }

    /// <summary>
    /// The shared handle of the executable's icon at the given pixel size (0 = the system's large
    /// icon size), or zero when there is none.
    /// </summary>
    internal static nint LoadModuleIcon(int size)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        // Zero asks for the handle of the process's own executable.
        var module = Kernel32.GetModuleHandle(0);
        return module == 0
            ? 0
            : User32.LoadImage(module, ApplicationIconId, User32.ImageIcon, size, size,
                User32.LoadShared | (size == 0 ? User32.LoadDefaultSize : 0));
    }
}
