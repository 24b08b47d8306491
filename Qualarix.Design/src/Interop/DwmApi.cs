/*
 * Declares the Desktop Window Manager calls used to set window attributes and to extend the window
 * frame into the client area, along with the attribute and backdrop values passed to them. Both
 * functions return an HRESULT as a plain int.
 */
using System.Runtime.InteropServices;

namespace Qualarix.Design.Interop;

internal static class DwmApi
{
    [DllImport("dwmapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern int DwmSetWindowAttribute(
        nint windowHandle,
        DwmWindowAttribute attribute,
        ref int value,
        int valueSize);

    [DllImport("dwmapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern int DwmExtendFrameIntoClientArea(
        nint windowHandle,
        ref Margins margins);

    /// <summary>
    /// Special colour values, passed through DwmSetWindowAttribute with the BorderColor and
    /// CaptionColor attributes.
    /// </summary>
    internal const int DwmColorDefault = unchecked((int)0xFFFFFFFF);
    internal const int DwmColorNone = unchecked((int)0xFFFFFFFE);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;

        /// <summary>
        /// Negative margins on every side ask DWM to extend the frame over the whole client area,
        /// while None gives zero margins.
        /// </summary>
        public static Margins ExtendToClientArea() => new()
        {
            Left = -1,
            Right = -1,
            Top = -1,
            Bottom = -1
        };

        public static Margins None() => new();
    }

    internal enum DwmWindowAttribute
    {
        UseImmersiveDarkModeBefore20H1 = 19,
        UseImmersiveDarkMode = 20,
        WindowCornerPreference = 33,
        BorderColor = 34,
        CaptionColor = 35,
        SystemBackdropType = 38
    }

    internal enum SystemBackdropType
    {
        None = 1,
        MainWindow = 2,
        TransientWindow = 3,
        TabbedWindow = 4
    }
}
