/*
 * Holds one SQLite migration (a target version of at least 1 and non-blank SQL text) and builds a
 * list of them from an assembly's embedded resources. The loader keeps resources whose names start
 * with the given prefix and end in .sql, reads the version from each name, and rejects bad names
 * or repeated versions. It reads each resource as text and returns the list in ascending version
 * order.
 */
using System.Globalization;
using System.Reflection;

namespace Qualarix.Persistence;

/// <summary>
/// 不可变的 SQLite 迁移脚本.
/// </summary>
public sealed record SqliteMigration {
    private readonly int _targetVersion;
    private readonly string _sql;

    /// <summary>
    /// 创建一条指定目标版本的迁移.
    /// </summary>
    public SqliteMigration(int targetVersion, string sql) {
        ArgumentOutOfRangeException.ThrowIfLessThan(targetVersion, 1);
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        _targetVersion = targetVersion;
        _sql = sql;
    }

    public int TargetVersion => _targetVersion;

    public string Sql => _sql;

    public static IReadOnlyList<SqliteMigration> FromEmbeddedResources(Assembly assembly,
        string resourcePrefix) {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourcePrefix);

        var migrations = new List<SqliteMigration>();
        var knownVersions = new HashSet<int>();

        foreach (var resourceName in assembly.GetManifestResourceNames()) {
            if (!resourceName.StartsWith(resourcePrefix, StringComparison.Ordinal) ||
                !resourceName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            // The rest of the name after the prefix must be four digits and then an underscore;
            // NumberStyles.None rejects signs and spaces. For example, prefix "P." with resource
            // "P.0003_init.sql" gives version 3.
            var fileName = resourceName[resourcePrefix.Length..];
            if (fileName.Length < 5 ||
                fileName[4] != '_' ||
                !int.TryParse(fileName.AsSpan(0, 4),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var targetVersion)) {
                throw new InvalidOperationException(
                    $"迁移资源 {resourceName} 的文件名必须以四位数字目标版本和下划线开头.");
            }

            // HashSet.Add returns false for a version already seen, so two resources for one
            // version throw.
            if (!knownVersions.Add(targetVersion)) {
                throw new InvalidOperationException($"目标版本 {targetVersion} 有多个迁移资源.");
            }

            migrations.Add(
                new SqliteMigration(targetVersion,
                    ReadResourceText(assembly, resourceName)));
        }

        // Sorts by version so the result does not depend on the order of the resource names.
        migrations.Sort((left, right) => left.TargetVersion.CompareTo(right.TargetVersion));
        return migrations;
    }

    private static string ReadResourceText(Assembly assembly, string resourceName) {
        // A null stream becomes an exception that names the resource.
        using var stream = assembly.GetManifestResourceStream(resourceName) ??
                           throw new InvalidOperationException($"无法读取迁移资源 {resourceName}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
