/*
 * Loads and saves one versioned JSON document at a fixed path. Load quarantines the file and falls
 * back to a default when the file is not a JSON object or fails to deserialize. When the file's
 * formatVersion is newer than this store supports, Load returns a default without touching the
 * file and sets IsWriteProtected, which makes Save return false. Save checks the on-disk version
 * again, stamps the current version, runs the optional Normalize hook, and writes the object with
 * formatVersion first through AtomicJsonFile.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Qualarix.Persistence;

/// <summary>版本化 JSON 文档文件.</summary>
public sealed class JsonDocumentStore<T> where T : class, IJsonDocument
{
    private readonly JsonDocumentStoreOptions<T> _options;
    private readonly JsonTypeInfo<T> _typeInfo;

    public JsonDocumentStore(
        string filePath, JsonTypeInfo<T> typeInfo, JsonDocumentStoreOptions<T> options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(typeInfo);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.CreateDefault);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.FormatVersion);

        // The path is made absolute once so that later loads and saves reach the same file even if
        // the current directory changes.
        FilePath = Path.GetFullPath(filePath);
        _typeInfo = typeInfo;
        _options = options;
    }

    public string FilePath { get; }
    public int FormatVersion => _options.FormatVersion;
    /// <summary>
    /// Only Load and Save change this flag. It stays set until a Load finds a missing file, a
    /// quarantined file, or a file no newer than FormatVersion.
    /// </summary>
    public bool IsWriteProtected { get; private set; }

    /// <summary>读取、迁移和隔离磁盘文档.</summary>
    public JsonDocumentLoadResult<T> Load()
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(FilePath);
        }
        catch (Exception exception) when (exception is FileNotFoundException or
            DirectoryNotFoundException)
        {
            // A missing file is not an error: the caller gets a fresh default and writing is
            // allowed again.
            IsWriteProtected = false;
            return new JsonDocumentLoadResult<T>(
                JsonDocumentLoadStatus.MissingDefault, CreateDefaultDocument());
        }

        int? sourceVersion;
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(bytes);
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                return Quarantine();
            }
            // A header that is absent, not numeric or not positive leaves sourceVersion null, and
            // null is treated as old enough to load because null > FormatVersion is false.
            sourceVersion = JsonDocumentHeader.TryReadFormatVersion(
                parsed.RootElement, out int version) ? version : null;
        }
        catch (JsonException)
        {
            return Quarantine();
        }

        // For example, a file with formatVersion 5 read by a store at version 3 yields a default
        // and blocks saving, so the newer file is not overwritten.
        if (sourceVersion > FormatVersion)
        {
            IsWriteProtected = true;
            return new JsonDocumentLoadResult<T>(
                JsonDocumentLoadStatus.WriteProtected, CreateDefaultDocument(),
                FileFormatVersion: sourceVersion);
        }

        T? document;
        try
        {
            // Parsing has already succeeded, but binding to T can still fail on a type mismatch,
            // which also leads to quarantine.
            document = JsonSerializer.Deserialize(bytes, _typeInfo);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return Quarantine();
        }
        if (document is null)
        {
            return Quarantine();
        }
        // The document is stamped with this store's version before Normalize runs, even when the
        // file was older or had no header.
        document.FormatVersion = FormatVersion;
        _options.Normalize?.Invoke(document);
        IsWriteProtected = false;
        return new JsonDocumentLoadResult<T>(
            JsonDocumentLoadStatus.Loaded, document, FileFormatVersion: sourceVersion);
    }

    /// <summary>保存当前文档.</summary>
    /// <returns>true: 已写入; false: 当前会话是只读降级.</returns>
    public bool Save(T document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (IsWriteProtected)
        {
            return false;
        }
        // The file may have changed since Load, so its version is read again here, and a newer
        // file switches the store to write-protected.
        if (File.Exists(FilePath))
        {
            try
            {
                using JsonDocument current = JsonDocument.Parse(File.ReadAllBytes(FilePath));
                if (JsonDocumentHeader.TryReadFormatVersion(
                        current.RootElement, out int formatVersion) &&
                    formatVersion > FormatVersion)
                {
                    IsWriteProtected = true;
                    return false;
                }
            }
            catch (JsonException)
            {
                // A file that cannot be parsed is moved aside instead of being overwritten, and
                // the save then continues.
                _ = AtomicJsonFile.Quarantine(FilePath, DateTimeOffset.UtcNow);
            }
        }

        document.FormatVersion = FormatVersion;
        _options.Normalize?.Invoke(document);

        using JsonDocument source = JsonDocument.Parse(
            JsonSerializer.SerializeToUtf8Bytes(document, _typeInfo));
        using var destination = new MemoryStream();
        using (var writer = new Utf8JsonWriter(destination))
        {
            writer.WriteStartObject();
            writer.WriteNumber(JsonDocumentHeader.FormatVersionPropertyName, FormatVersion);
            foreach (JsonProperty property in source.RootElement.EnumerateObject())
            {
                if (!string.Equals(
                        property.Name, JsonDocumentHeader.FormatVersionPropertyName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    property.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
        }

        // The file is written only after the whole object has been built in memory.
        AtomicJsonFile.Write(FilePath, destination.ToArray());
        return true;
    }

    private JsonDocumentLoadResult<T> Quarantine()
    {
        string quarantinePath = AtomicJsonFile.Quarantine(FilePath, DateTimeOffset.UtcNow);
        // The bad file no longer sits at FilePath, so nothing newer is there and writing is
        // allowed.
        IsWriteProtected = false;
        return new JsonDocumentLoadResult<T>(
            JsonDocumentLoadStatus.Quarantined, CreateDefaultDocument(), quarantinePath);
    }

    private T CreateDefaultDocument()
    {
        // A null from the factory throws here rather than letting a null document reach callers.
        T document = _options.CreateDefault() ??
            throw new InvalidOperationException($"{typeof(T).Name} 的默认值工厂返回了 null.");
        document.FormatVersion = FormatVersion;
        _options.Normalize?.Invoke(document);
        return document;
    }
}
