/*
 * Writes JSON bytes to a file by first filling a uniquely named temp file beside it and then
 * moving that file over the target, and it moves an unreadable file aside under a timestamped
 * name. Write and Quarantine share no state, so callers decide when a file is bad and quarantine
 * it before writing a fresh one.
 */
using System.Buffers;
using System.Text.Json;

namespace Qualarix.Persistence;

/// <summary>同目录临时文件替换, 保留旧坏文件的 UTF-8 JSON 隔离副本.</summary>
internal static class AtomicJsonFile
{
    private const string QuarantineTimestampFormat = "yyyyMMdd'T'HHmmss";

    /// <summary>把完整 UTF-8 JSON 字节写入目标文件.</summary>
    public static void Write(string filePath, ReadOnlySpan<byte> bytes)
    {
        // The full path is resolved first so that a bare file name still yields its directory,
        // which is created if it is absent.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // The GUID keeps concurrent writers from colliding, and CreateNew fails rather than reuse
        // an existing file at that name.
        string temporaryPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path is gone and this delete does nothing; if
            // writing or moving fails, it removes the partial temp file.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>把坏文件移到隔离路径并返回该路径.</summary>
    /// <remarks>文件名含 UTC 到秒的时间戳, 同秒冲突时追加从一开始的计数.</remarks>
    public static string Quarantine(string filePath, DateTimeOffset timestamp)
    {
        string baseName = filePath
            + ".corrupt-"
            + timestamp.UtcDateTime.ToString(
                QuarantineTimestampFormat, System.Globalization.CultureInfo.InvariantCulture);

        string destination = baseName;
        int suffix = 1;
        // If the base name is taken, the loop tries base-1, then base-2 and so on, until no file
        // or directory has that name.
        while (File.Exists(destination) || Directory.Exists(destination))
        {
            destination = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{baseName}-{suffix}");
            suffix++;
        }

        File.Move(filePath, destination);
        return destination;
    }

    private static void TryDelete(string filePath)
    {
        try
        {
            // Delete errors are swallowed so that cleanup never replaces the exception thrown by
            // the write or the move.
            File.Delete(filePath);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or
            NotSupportedException)
        {
        }
    }
}
