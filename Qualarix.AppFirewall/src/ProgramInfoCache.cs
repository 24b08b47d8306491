/*
 * Caches a name, publisher and icon for executables, Windows packages and folders in one
 * case-insensitive concurrent dictionary. Programs are keyed by their raw path, and packages and
 * folders by a "package|" or "folder|" prefix. On a miss, each lookup builds an entry, falling
 * back to generic values instead of throwing, and stores it. Icons come from ShellIcon, which
 * copies the shell's icon handle into a frozen WPF image.
 */
namespace Qualarix.AppFirewall;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Core;
using Windows.Management.Deployment;

public static class ProgramInfoCache
{
    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfoW(string path, uint attributes,
        ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Win32 SHGetFileInfo flags and file attribute values. The attribute only matters when
    /// ShgfiUseFileAttributes is set.
    /// </summary>
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiUseFileAttributes = 0x10;
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeNormal = 0x80;

    /// <summary>
    /// Sequential Unicode layout matching SHFILEINFOW, with fixed 260- and 80-character buffers.
    /// Its marshaled size is passed to the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    /// <summary>
    /// Nothing removes entries, so a fallback built for a missing file stays cached even if the
    /// file appears later. Lookup and store are separate steps, so concurrent first calls may each
    /// build an entry, and the last store wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProgramInfo> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stores information already read by worker code.</summary>
    public static void Seed(string key, ProgramInfo info) => Cache[key] = info;

    /// <summary>Reads the version information and icon of an executable once.</summary>
    public static ProgramInfo Program(string path)
    {
        if (Cache.TryGetValue(path, out var existing)) return existing;
        var name = Path.GetFileName(path);
        var publisher = "";
        // A missing file skips version reading, and the shell is asked for a generic icon by
        // extension.
        var exists = File.Exists(path);
        if (exists)
            try
            {
                var version = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(version.FileDescription)) name = version.FileDescription.Trim();
                publisher = version.CompanyName?.Trim() ?? "";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The generic name and icon remain available.
            }
        // A path ending in a separator gives an empty file name, so the full path is shown
        // instead.
        if (string.IsNullOrWhiteSpace(name)) name = path;
        var info = new ProgramInfo(name, publisher, ShellIcon(path, exists, false));
        Cache[path] = info;
        return info;
    }

    /// <summary>Reads the visual identity of a Windows package once.</summary>
    public static ProgramInfo Package(string familyName)
    {
        var key = "package|" + familyName;
        if (Cache.TryGetValue(key, out var existing)) return existing;
        // The default identity is the family name up to its first underscore plus the generic .exe
        // icon. It is kept when the package or its logo can't be found or read.
        var info = new ProgramInfo(familyName.Split('_')[0], "", ShellIcon(".exe", false, false));
        try
        {
            var package = new PackageManager().FindPackagesForUser("", familyName).FirstOrDefault();
            if (package is not null)
            {
                ImageSource? icon = null;
                var path = package.Logo?.LocalPath;
                if (path is not null && File.Exists(path))
                {
                    var logo = new BitmapImage();
                    logo.BeginInit();
                    logo.UriSource = new Uri(path);
                    // OnLoad reads the whole file during EndInit, so the file isn't held open
                    // afterwards. Freeze lets other threads use the image.
                    logo.DecodePixelWidth = 32;
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.EndInit();
                    logo.Freeze();
                    icon = logo;
                }
                info = new ProgramInfo(
                    string.IsNullOrWhiteSpace(package.DisplayName) ? info.Name : package.DisplayName,
                    package.PublisherDisplayName ?? "",
                    icon ?? info.Icon);
            }
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException or IOException
            or ArgumentException or NotSupportedException)
        {
            // An unreadable package keeps the generic identity.
        }
        Cache[key] = info;
        return info;
    }

    /// <summary>Reads the registered Windows icon for a folder once.</summary>
    public static ImageSource? Folder(string path)
    {
        var key = "folder|" + path;
        if (!Cache.TryGetValue(key, out var info))
        {
            // Folder entries store the path as the name, and only the icon is returned.
            info = new ProgramInfo(path, "", ShellIcon(path, Directory.Exists(path), true));
            Cache[key] = info;
        }
        return info.Icon;
    }

    private static ImageSource? ShellIcon(string path, bool exists, bool folder)
    {
        ShFileInfo info = default;
        // For a path that doesn't exist, the shell works from the passed attributes and doesn't
        // touch the disk, so a directory or file icon still comes back.
        var flags = ShgfiIcon | (exists ? 0U : ShgfiUseFileAttributes);
        if (SHGetFileInfoW(path, folder ? FileAttributeDirectory : FileAttributeNormal, ref info,
            (uint)Marshal.SizeOf<ShFileInfo>(), flags) == IntPtr.Zero || info.Icon == IntPtr.Zero)
            return null;
        try
        {
            var icon = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            icon.Freeze();
            return icon;
        }
        finally
        {
            // The handle is destroyed after being copied into the bitmap, even if the conversion
            // throws.
            DestroyIcon(info.Icon);
        }
    }
}
