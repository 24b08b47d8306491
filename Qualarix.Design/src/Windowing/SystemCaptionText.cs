/*
 * Reads the Windows caption button labels once, on first use of the class, from user32.dll's
 * string table, and falls back to English words when the module or the string is unavailable.
 */
using System;
using System.Runtime.InteropServices;
using Qualarix.Design.Interop;

namespace Qualarix.Design.Windowing;

/// <summary>
/// Supplies the native Windows caption button tooltip text.
/// </summary>
public static class SystemCaptionText
{
    private const uint MinimizeResourceId = 900;
    private const uint MaximizeResourceId = 901;
    private const uint RestoreResourceId = 903;
    private const uint CloseResourceId = 905;

    public static string Minimize { get; } = LoadCaption(MinimizeResourceId, "Minimize");
    public static string Maximize { get; } = LoadCaption(MaximizeResourceId, "Maximize");
    public static string Restore { get; } = LoadCaption(RestoreResourceId, "Restore");
    public static string Close { get; } = LoadCaption(CloseResourceId, "Close");

    private static string LoadCaption(uint resourceId, string fallback)
    {
        var module = Kernel32.GetModuleHandle("user32.dll");
        if (module == IntPtr.Zero) return fallback;

        var length = User32.LoadStringResource(
            module, resourceId, out var buffer, 0);
        // The text is read using the returned length, and ampersand access-key markers are removed
        // so it suits a tooltip.
        return length <= 0 || buffer == IntPtr.Zero
            ? fallback
            : Marshal.PtrToStringUni(buffer, length).Replace("&", string.Empty, StringComparison.Ordinal);
    }
}
