/*
 * Configures a document store with a default factory, a format version (default 1) and an optional
 * Normalize callback.
 */
namespace Qualarix.Persistence;

public sealed record JsonDocumentStoreOptions<T>(
    Func<T> CreateDefault,
    int FormatVersion = 1,
    Action<T>? Normalize = null)
    where T : class, IJsonDocument;
