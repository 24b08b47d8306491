/*
 * Derives AppContainer SID strings from package family names through Windows APIs, and extracts
 * family names from WindowsApps install paths. Sid checks the name format first and returns an
 * empty string on any failure instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Qualarix.AppFirewall.Core;

public static partial class PackageIdentity
{
    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int DeriveAppContainerSidFromAppContainerName(string name, out nint sid);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertSidToStringSidW(nint sid, out nint text);

    [DllImport("advapi32.dll")]
    private static extern nint FreeSid(nint sid);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// The name is 3–50 letters, digits, dots or hyphens, then an underscore and 13 lowercase
    /// letters or digits.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9.\\-]{3,50}_[a-z0-9]{13}$")]
    private static partial Regex FamilyNamePattern();

    [GeneratedRegex(@"\\WindowsApps\\([A-Za-z0-9.\-]{3,50})_[0-9.]+_[A-Za-z0-9]+_[A-Za-z0-9.\-]*_([a-z0-9]{13})\\", RegexOptions.IgnoreCase)]
    private static partial Regex InstallPathPattern();

    public static bool IsFamilyName(string value) => FamilyNamePattern().IsMatch(value);

    public static string Sid(string familyName)
    {
        if (!IsFamilyName(familyName))
        {
            return "";
        }

        // The name is lowercased before derivation. A nonzero result or a null SID both count as
        // failure.
        if (DeriveAppContainerSidFromAppContainerName(familyName.ToLowerInvariant(), out var sidPointer) != 0 ||
            sidPointer == nint.Zero)
        {
            return "";
        }
        // The nested finally blocks free the string with LocalFree and the SID with FreeSid, in
        // reverse order of allocation.
        try
        {
            if (!ConvertSidToStringSidW(sidPointer, out var textPointer))
            {
                return "";
            }
            try
            {
                return Marshal.PtrToStringUni(textPointer) ?? "";
            }
            finally
            {
                LocalFree(textPointer);
            }
        }
        finally
        {
            FreeSid(sidPointer);
        }
    }

    public static string FamilyNameFromPath(string path)
    {
        var match = InstallPathPattern().Match(path);
        return match.Success ? $"{match.Groups[1].Value}_{match.Groups[2].Value.ToLowerInvariant()}" : "";
    }
}
