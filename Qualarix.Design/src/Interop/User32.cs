using System.Runtime.InteropServices;

namespace Qualarix.Design.Interop;

/// <summary>
/// Calls into user32 for string and icon resources. Loaded only from System32, like kernel32.
/// </summary>
internal static class User32
{
    internal const uint ImageIcon = 1;
    internal const uint LoadDefaultSize = 0x0040;
    internal const uint LoadShared = 0x8000;
    internal const int SmallIconWidthMetric = 49;

    /// <summary>
    /// LoadStringW. With a zero bufferMax the buffer receives a read-only pointer into the module's
    /// resource itself (not null-terminated) and the result is the string's length in chars.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("user32.dll", EntryPoint = "LoadStringW", ExactSpelling = true)]
    internal static extern int LoadStringResource(nint module, uint id, out nint buffer, int bufferMax);

    /// <summary>
    /// LoadImageW with an integer resource id. A shared image belongs to the system and must not be
    /// destroyed by the caller.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("user32.dll", EntryPoint = "LoadImageW", ExactSpelling = true)]
    internal static extern nint LoadImage(nint module, nint resourceId, uint type, int width, int height, uint flags);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern int GetSystemMetrics(int index);
}
