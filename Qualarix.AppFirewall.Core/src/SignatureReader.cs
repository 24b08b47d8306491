using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Qualarix.AppFirewall.Core;

/// <summary>
/// Authenticode check of a file: the signer's certificate subject and a status named as
/// Get-AuthenticodeSignature names them. Only a status starting with "Valid" means trusted.
/// </summary>
public static class SignatureReader
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerify = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Size;
        public nint Path;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, in Guid action, ref TrustData data);

    public static Task<(string Signer, string Status)> ReadAsync(string path, CancellationToken token) =>
        Task.Run(() => Read(path), token);

    private static (string Signer, string Status) Read(string path)
    {
        // Authenticode is a Windows service; elsewhere nothing can be verified.
        if (!OperatingSystem.IsWindows()) return ("", "UnknownError");
        string status = Verify(path);
        string signer = "";
        try
        {
            // X509CertificateLoader reads no Authenticode signatures; this is the one call that does.
#pragma warning disable SYSLIB0057
            signer = X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException)
        {
        }
        return (signer, status);
    }

    private static string Verify(string path)
    {
        nint text = Marshal.StringToCoTaskMemUni(path);
        nint file = Marshal.AllocCoTaskMem(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = text }, file, false);
            // No UI, no revocation fetches (a service must not wait on the network), one file.
            TrustData data = new()
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = file,
                StateAction = 1, ProviderFlags = 0x10
            };
            int result = WinVerifyTrust(-1, GenericVerify, ref data);
            // The verify call leaves state data behind that only a close call releases.
            data.StateAction = 2;
            _ = WinVerifyTrust(-1, GenericVerify, ref data);
            return unchecked((uint)result) switch
            {
                0 => "Valid",
                0x800B0100 or 0x800B0003 or 0x800B0001 => "NotSigned",
                0x80096010 => "HashMismatch",
                0x800B0109 or 0x800B010A or 0x800B0111 or 0x800B0101 => "NotTrusted",
                uint other => "UnknownError 0x" + other.ToString("X8", CultureInfo.InvariantCulture),
            };
        }
        finally
        {
            Marshal.FreeCoTaskMem(file);
            Marshal.FreeCoTaskMem(text);
        }
    }
}
