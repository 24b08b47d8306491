/*
 * Declares value records for the parts of a diagnostic log file name and for a queue statistics
 * snapshot; records compare by value.
 */
using System;

namespace Qualarix.Diagnostics;

internal readonly record struct DiagnosticLogCategory: IEquatable<DiagnosticLogCategory>
{
    /// <summary>
    /// The constructor is internal, so only this assembly creates categories.
    /// </summary>
    internal DiagnosticLogCategory(string directoryName, string fileNameCategoryToken)
    {
        DirectoryName = directoryName;
        FileNameCategoryToken = fileNameCategoryToken;
    }

    public string DirectoryName { get; }

    public string FileNameCategoryToken { get; }
}

internal readonly record struct DiagnosticLogFileName(
    DiagnosticLogCategory Category,
    int FormatVersion,
    string ProducerToken,
    DateTimeOffset SessionStartedAtUtc,
    int ProcessId,
    Guid SessionId,
    int SegmentIndex);

/// <summary>
/// This record is public, unlike the two structs above, so code outside the assembly can read these
/// statistics.
/// </summary>
public sealed record DiagnosticQueueStatistics(
    string LogFilePath,
    int Capacity,
    int QueuedMessages,
    long DroppedMessages);
