/*
 * Declares two P/Invoke overloads of the Win32 GetModuleHandleW function, one taking a module name
 * string and one taking a raw pointer.
 */
using System.Runtime.InteropServices;

namespace Qualarix.Design.Interop;

internal static class Kernel32
{
    /// <summary>
    /// The Unicode charset marshals the name as UTF-16 to match the W entry point, and
    /// ExactSpelling stops the runtime from probing other names.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern nint GetModuleHandle(string moduleName);

    /// <summary>
    /// A raw pointer lets callers pass zero, which Win32 treats as a request for the calling
    /// process's executable module.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", ExactSpelling = true)]
    internal static extern nint GetModuleHandle(nint moduleName);
}
