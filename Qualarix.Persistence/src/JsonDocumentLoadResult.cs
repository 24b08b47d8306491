/*
 * Bundles a document load status with the document, an optional quarantine path and a format
 * version.
 */
namespace Qualarix.Persistence;

public sealed record JsonDocumentLoadResult<T>(
    JsonDocumentLoadStatus Status,
    T? Document,
    string? QuarantinePath = null,
    int? FileFormatVersion = null)
    where T : class, IJsonDocument;
