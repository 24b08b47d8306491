namespace Qualarix.Framework.IO;

/// <summary>
/// This struct stores information about a Windows file revision.
/// </summary>
/// <param name="LengthBytes">The file size.</param>
/// <param name="LastWriteTimeUtcTicks">The last write timestamp.</param>
/// <param name="VolumeSerialNumber">Volume the file resides on.</param>
/// <param name="FileIndex">The 64-bit file ID.</param>
internal readonly record struct WindowsFileRevisionMetadata(long LengthBytes, long LastWriteTimeUtcTicks, uint VolumeSerialNumber, ulong FileIndex);
