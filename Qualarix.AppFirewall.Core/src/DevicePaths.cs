using System.Runtime.InteropServices;

namespace Qualarix.AppFirewall;

/// <summary>
/// WFP names programs by NT device path (\device\harddiskvolume3\...); this maps them back to
/// drive-letter paths.
/// </summary>
public static class DevicePaths
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string device, [Out] char[] target, int size);

    /// <summary>
    /// Device name (e.g. \Device\HarddiskVolume3) to drive ("C:") for every mapped drive letter.
    /// </summary>
    public static Dictionary<string, string> Drives()
    {
        Dictionary<string, string> drives = new(StringComparer.OrdinalIgnoreCase);
        char[] buffer = new char[1024];
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            string drive = letter + ":";
            // The first of the returned NUL-separated targets is the current mapping.
            if (QueryDosDeviceW(drive, buffer, buffer.Length) == 0) continue;
            string device = new string(buffer).Split('\0')[0];
            if (device.Length > 0) drives.TryAdd(device, drive);
        }
        return drives;
    }

    /// <summary>
    /// "" when no drive maps the device; a device name must be followed by a separator, so
    /// volume1 does not match volume10.
    /// </summary>
    public static string ToFilePath(string devicePath, Dictionary<string, string> drives)
    {
        foreach ((string device, string drive) in drives)
        {
            if (devicePath.Length > device.Length && devicePath[device.Length] == '\\'
                && devicePath.StartsWith(device, StringComparison.OrdinalIgnoreCase))
                return drive + devicePath[device.Length..];
        }
        return "";
    }
}
