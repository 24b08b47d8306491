/*
 * Captures a snapshot of a file's existence, length, last-write ticks and, when available, volume
 * serial number and file index, together with a Windows path comparison key, and later uses that
 * snapshot to gate deletion. Both public capture methods validate their input and then call
 * CaptureResolvedFilePath. The first resolves an arbitrary path; the second requires the caller's
 * path and key to already equal what TryResolve produces. Capture tries
 * WindowsFileRevisionReader.TryCapture first and falls back to FileInfo, which yields a revision
 * without a stable identity. A missing file or directory yields Exists false with every numeric
 * field zero.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Qualarix.Framework.IO;

namespace Qualarix.Framework.Caching;

/// <summary>
/// Metadata captured from a file for cache validation.
/// </summary>
public readonly record struct CacheKeyFileRevision(
    string WindowsPathComparisonKey,
    bool Exists,
    long LengthBytes,
    long LastWriteTimeUtcDotNetDateTimeTicks,
    bool HasStableFileId,
    uint VolumeSerialNumber,
    ulong FileIndex)
{
    /// <summary>
    /// Deletes the file only when the captured revision existed with a stable Windows file identity, the path still resolves to the captured
    /// comparison key, and the volume serial number and file index still match. Length and timestamp are not considered.
    /// </summary>
    public bool TryDeleteWindowsFileIfRevisionMatches(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Missing-file and FileInfo-fallback revisions carry zero serial and index, so they never
        // permit deletion.
        if (!Exists || !HasStableFileId)
            return false;
        // The path is resolved again at delete time, and the ordinal comparison rejects any
        // difference from the captured key string, including letter case.
        if (!Qualarix.Framework.IO.WindowsPathComparisonKey.TryResolve(filePath, out var resolvedFilePath, out var currentWindowsPathComparisonKey)
            || !string.Equals(WindowsPathComparisonKey, currentWindowsPathComparisonKey, StringComparison.Ordinal))
            return false;
        // The freshly resolved path is passed on, not the caller's original string.
        return WindowsFileRevisionReader.TryDeleteIfStableIdentityMatches(resolvedFilePath, VolumeSerialNumber, FileIndex);
    }

    /// <summary>
    /// Resolves the path into its unambiguous Windows full path representation and comparison key, and then captures metadata.
    /// </summary>
    public static CacheKeyFileRevision CaptureFromWindowsFilePath(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!Qualarix.Framework.IO.WindowsPathComparisonKey.TryResolve(filePath, out var resolvedFilePath, out var windowsPathComparisonKey))
            throw new ArgumentException("File path must resolve to an unambiguous Windows DOS or UNC path.", nameof(filePath));
        return CaptureResolvedFilePath(resolvedFilePath, windowsPathComparisonKey);
    }

    /// <summary>
    /// Captures metadata for a path that is already in its resolved Windows full-path representation, together with its matching comparison key.
    /// </summary>
    public static CacheKeyFileRevision CaptureFromResolvedWindowsFilePath(string resolvedFilePath, string windowsPathComparisonKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resolvedFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(windowsPathComparisonKey);
        // This is a round-trip check. If TryResolve would rewrite the given path in any way,
        // canonicalPath differs ordinally from it and the call throws rather than capturing under
        // a non-canonical path.
        if (!Qualarix.Framework.IO.WindowsPathComparisonKey.TryResolve(resolvedFilePath, out var canonicalPath, out var canonicalKey)
            || !string.Equals(canonicalPath, resolvedFilePath, StringComparison.Ordinal))
            throw new ArgumentException("Resolved file path must already use its full unambiguous Windows representation.", nameof(resolvedFilePath));
        if (!string.Equals(canonicalKey, windowsPathComparisonKey, StringComparison.Ordinal))
            throw new ArgumentException("Windows path comparison key must be the canonical representation of resolvedFilePath.",
                nameof(windowsPathComparisonKey));
        return CaptureResolvedFilePath(resolvedFilePath, windowsPathComparisonKey);
    }

    /// <summary>
    /// Callers have already validated the resolved path and checked that the key matches it.
    /// </summary>
    private static CacheKeyFileRevision CaptureResolvedFilePath(string resolvedFilePath, string windowsPathComparisonKey)
    {
        try
        {
            // Anything thrown here, including FileNotFoundException, is also handled by the catch
            // below.
            if (WindowsFileRevisionReader.TryCapture(resolvedFilePath, out var stableRevision))
                return new CacheKeyFileRevision(
                    windowsPathComparisonKey,
                    Exists: true,
                    stableRevision.LengthBytes,
                    stableRevision.LastWriteTimeUtcTicks,
                    HasStableFileId: true,
                    stableRevision.VolumeSerialNumber,
                    stableRevision.FileIndex);

            using SafeFileHandle fileHandle = File.OpenHandle(
                resolvedFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                FileOptions.RandomAccess);
            // Opening the handle first makes a missing file surface as FileNotFoundException or
            // DirectoryNotFoundException. FileShare.Delete still lets others remove the file
            // meanwhile, hence the Exists check.
            var fileInfo = new FileInfo(resolvedFilePath);
            fileInfo.Refresh();
            if (!fileInfo.Exists)
                throw new IOException("The file disappeared while its revision was being captured.");
            long lastWriteTimeUtcTicks = fileInfo.LastWriteTimeUtc.Ticks;
            // Zero ticks is the value reserved for non-existing revisions, so an existing file
            // must report positive ticks to stay distinguishable.
            if (lastWriteTimeUtcTicks <= 0)
                throw new IOException("Existing file returned a non-positive last-write UTC tick value.");
            return new CacheKeyFileRevision(
                windowsPathComparisonKey,
                Exists: true,
                fileInfo.Length,
                lastWriteTimeUtcTicks,
                HasStableFileId: false,
                VolumeSerialNumber: 0,
                FileIndex: 0);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only these two exception types become a non-existing revision; others, such as
            // access or sharing failures, propagate to the caller.
            return new CacheKeyFileRevision(
                windowsPathComparisonKey,
                Exists: false,
                LengthBytes: 0,
                LastWriteTimeUtcDotNetDateTimeTicks: 0,
                HasStableFileId: false,
                VolumeSerialNumber: 0,
                FileIndex: 0);
        }
    }
}
