namespace Qualarix.Persistence;

/// <summary>
/// Document, QuarantinePath and FileFormatVersion are all nullable, so read them alongside Status.
/// </summary>
public sealed record JsonDocumentLoadResult<T>(
    JsonDocumentLoadStatus Status,
    T? Document,
    string? QuarantinePath,
    int? FileFormatVersion)
    where T : class, IJsonDocument;
