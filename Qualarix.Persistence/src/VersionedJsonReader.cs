using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
// The versioned reader reports the same outcomes as JsonDocumentStore.Load.
using VersionedJsonLoadStatus = Qualarix.Persistence.JsonDocumentLoadStatus;

namespace Qualarix.Persistence;

/// <summary>
/// 单个 JSON 文件格式迁移：把文件格式版本为 <see cref="JsonMigrationStep.FromVersion" />
/// 的对象升级到该版本之后的一个版本
/// </summary>
public sealed record JsonMigrationStep(
    int FromVersion,
    Func<JsonObject, JsonObject> Migrate);

/// <summary>
/// 一次版本化 JSON 文件读取的结果
/// </summary>
public sealed record VersionedJsonLoadResult<T>(
    VersionedJsonLoadStatus Status,
    T? Document,
    int? FileFormatVersion,
    string? FileWriterVersion,
    string? QuarantinePath,
    bool Migrated)
    where T : class;
