/*
 * Opens a product's SQLite file, checks its application_id and user_version, and for writable
 * opens migrates it forward. Open first inspects an existing file over a separate read-only
 * connection. OpenConnection then opens the real connection, sets a busy timeout, and either
 * demands the exact current version (read-only) or runs Initialize. Initialize stamps
 * application_id on a blank file and applies pending migrations in one transaction, and writable
 * stores switch to WAL afterwards. SqliteDataStoreDefinition keeps migration targets contiguous
 * from 1, and every rejection surfaces as SqliteDataStoreException with a kind. The store owns its
 * connection until Dispose.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Qualarix.Persistence.Properties;

namespace Qualarix.Persistence;

/// <summary>
///     产品 SQLite 数据库的打开与迁移。负责:
///     连接串与关键 PRAGMA、首次创建时写入 application_id、
///     拒绝别的产品的库与更新版本的库、按迁移步把 user_version 升到当前版本。
/// </summary>
public sealed class SqliteDataStore : IDisposable
{
    /// <summary>
    /// Private, so instances come only from Open after every check has passed.
    /// </summary>
    private SqliteDataStore(SqliteConnection connection, string databaseFilePath, int userVersion, bool isReadOnly)
    {
        Connection = connection;
        DatabaseFilePath = databaseFilePath;
        UserVersion = userVersion;
        IsReadOnly = isReadOnly;
    }

    /// <summary>
    /// Open for the store's whole lifetime; Dispose closes it.
    /// </summary>
    public SqliteConnection Connection { get; }

    public string DatabaseFilePath { get; }

    /// <summary>
    /// For read-only opens this is the stored version; after a writable open it is
    /// CurrentUserVersion.
    /// </summary>
    public int UserVersion { get; }

    public bool IsReadOnly { get; }

    public static SqliteDataStore Open(string databaseFilePath, SqliteDataStoreDefinition definition,
        SqliteDataStoreOpenOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        ArgumentNullException.ThrowIfNull(definition);
        options ??= SqliteDataStoreOpenOptions.Default;
        var fullPath = Path.GetFullPath(databaseFilePath);
        // A read-only connection cannot create the file, so a missing file is reported as
        // MissingDatabase before any connection is made.
        if (options.ReadOnly && !File.Exists(fullPath))
            throw new SqliteDataStoreException(SqliteDataStoreErrorKind.MissingDatabase, fullPath,
                string.Format(CultureInfo.CurrentCulture, Strings.ReadOnlyDatabaseMissingFormat, fullPath));
        // A writable open first inspects an existing file over a read-only connection. This
        // rejects a foreign or newer database before ReadWriteCreate and the WAL switch can write
        // to it. A missing file skips the check and gets created.
        if (!options.ReadOnly && File.Exists(fullPath))
            InspectExisting(fullPath, definition, options.Password);
        return OpenConnection(fullPath, definition, options.ReadOnly, options.Password);
    }

    private static SqliteConnection CreateConnection(string fullPath, bool readOnly, string? password)
    {
        // Pooling is off and the cache is private, so disposing the connection lets go of the
        // file. ForeignKeys turns on enforcement for this connection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            Pooling = false
        };
        // The password is set only when given, so null leaves it out of the connection string.
        if (password is not null)
            builder.Password = password;

        return new SqliteConnection(builder.ToString());
    }

    /// <summary>
    ///     读写打开前以只读连接检查已有的库, 判空只读取 sqlite_master 本体。
    /// </summary>
    private static void InspectExisting(string fullPath, SqliteDataStoreDefinition definition, string? password)
    {
        using var connection = CreateConnection(fullPath, true, password);
        connection.Open();
        var applicationId = ReadPragmaInt32(connection, "application_id");
        var userVersion = ReadPragmaInt32(connection, "user_version");
        var isEmpty = ReadScalarInt64(connection, "SELECT COUNT(*) FROM sqlite_master;") == 0;
        if (isEmpty && applicationId == 0 && userVersion == 0)
            // 空库由读写打开初始化成产品库, 它不是另一种产品的库。
            return;
        ThrowIfForeign(fullPath, definition, applicationId);
        ThrowIfFuture(fullPath, definition, userVersion);
    }

    private static SqliteDataStore OpenConnection(string fullPath, SqliteDataStoreDefinition definition,
        bool readOnly, string? password)
    {
        var connection = CreateConnection(fullPath, readOnly, password);
        try
        {
            connection.Open();
            // Waits up to 5000 ms on a locked database instead of failing at once.
            Execute(connection, "PRAGMA busy_timeout=5000;");
            var applicationId = ReadPragmaInt32(connection, "application_id");
            var userVersion = ReadPragmaInt32(connection, "user_version");
            var isEmpty = ReadScalarInt64(connection, "SELECT COUNT(*) FROM sqlite_master;") == 0;
            // The read-only branch writes nothing; only Initialize stamps or migrates.
            var version = readOnly
                ? ResolveReadOnlyVersion(fullPath, definition, applicationId, userVersion, isEmpty)
                : Initialize(connection, fullPath, definition, applicationId, userVersion, isEmpty);
            if (!readOnly)
                Execute(connection, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
            return new SqliteDataStore(connection, fullPath, version, readOnly);
        }
        catch
        {
            // Any failure, including a version rejection, disposes the connection before
            // rethrowing, so the caller never receives a half-open store.
            connection.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        Connection.Dispose();
    }

    private static int ResolveReadOnlyVersion(string fullPath, SqliteDataStoreDefinition definition,
        int storedApplicationId, int storedUserVersion, bool isEmpty)
    {
        // A blank file cannot be initialized without writing, so a read-only open reports
        // VersionMismatch.
        if (isEmpty && storedApplicationId == 0 && storedUserVersion == 0)
            throw new SqliteDataStoreException(SqliteDataStoreErrorKind.VersionMismatch, fullPath,
                Strings.ReadOnlyDatabaseNotInitialized);
        ThrowIfForeign(fullPath, definition, storedApplicationId);
        ThrowIfFuture(fullPath, definition, storedUserVersion);
        // Read-only opens cannot migrate, so an older version also fails: stored 2 with current 3
        // gives VersionMismatch.
        if (storedUserVersion != definition.CurrentUserVersion)
            throw new SqliteDataStoreException(SqliteDataStoreErrorKind.VersionMismatch, fullPath,
                string.Format(CultureInfo.CurrentCulture, Strings.ReadOnlyDatabaseVersionFormat,
                    storedUserVersion, definition.CurrentUserVersion));
        return storedUserVersion;
    }

    private static int Initialize(SqliteConnection connection, string fullPath,
        SqliteDataStoreDefinition definition, int storedApplicationId, int storedUserVersion, bool isEmpty)
    {
        var isFreshlyCreated = isEmpty && storedApplicationId == 0 && storedUserVersion == 0;
        if (!isFreshlyCreated)
        {
            ThrowIfForeign(fullPath, definition, storedApplicationId);
            ThrowIfFuture(fullPath, definition, storedUserVersion);
            if (storedUserVersion == definition.CurrentUserVersion)
                return storedUserVersion;
        }

        // With stored 2 and current 4, only the steps targeting 3 and 4 run; a fresh file runs
        // every step from 1.
        var currentVersion = isFreshlyCreated ? 0 : storedUserVersion;
        // The stamp and all steps share one transaction, so a failing step rolls the file back to
        // its stored version.
        using var transaction = connection.BeginTransaction();
        try
        {
            if (isFreshlyCreated)
                Execute(connection,
                    "PRAGMA application_id = " + definition.ApplicationId.ToString(CultureInfo.InvariantCulture) + ";",
                    transaction);
            foreach (var migration in definition.Migrations)
            {
                if (migration.TargetVersion <= currentVersion)
                    continue;
                Execute(connection, migration.Sql, transaction);
                // user_version follows each step inside the transaction, ending at the last
                // TargetVersion, which equals CurrentUserVersion.
                Execute(connection,
                    "PRAGMA user_version = " + migration.TargetVersion.ToString(CultureInfo.InvariantCulture) + ";",
                    transaction);
            }

            transaction.Commit();
        }
        catch (SqliteException exception)
        {
            // Only SqliteException is wrapped as MigrationFailed; its message gives the starting
            // and target versions.
            transaction.Rollback();
            throw new SqliteDataStoreException(SqliteDataStoreErrorKind.MigrationFailed, fullPath,
                string.Format(CultureInfo.CurrentCulture, Strings.DatabaseMigrationFailedFormat,
                    currentVersion, definition.CurrentUserVersion), exception);
        }

        return definition.CurrentUserVersion;
    }

    private static void ThrowIfForeign(string fullPath, SqliteDataStoreDefinition definition,
        int storedApplicationId)
    {
        // Requires an exact match, so 0 passes only when the definition's ApplicationId is also 0.
        if (storedApplicationId == definition.ApplicationId)
            return;
        throw new SqliteDataStoreException(SqliteDataStoreErrorKind.ForeignDatabase, fullPath,
            string.Format(CultureInfo.CurrentCulture, Strings.NotProductDatabaseFormat,
                storedApplicationId, definition.ApplicationId));
    }

    private static void ThrowIfFuture(string fullPath, SqliteDataStoreDefinition definition,
        int storedUserVersion)
    {
        // Older versions pass here; callers decide whether to migrate or reject.
        if (storedUserVersion <= definition.CurrentUserVersion)
            return;
        throw new SqliteDataStoreException(SqliteDataStoreErrorKind.FutureVersion, fullPath,
            string.Format(CultureInfo.CurrentCulture, Strings.DataFromNewerVersionFormat,
                storedUserVersion, definition.CurrentUserVersion));
    }

    private static void Execute(SqliteConnection connection, string sql,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static int ReadPragmaInt32(SqliteConnection connection, string pragmaName)
    {
        return (int)ReadScalarInt64(connection, "PRAGMA " + pragmaName + ";");
    }

    private static long ReadScalarInt64(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = command.ExecuteScalar();
        // A null or DBNull result reads as 0.
        return value is null or DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
}

/// <summary>
///     产品数据库定义, 记录 application_id, 并维持从 1 到 currentUserVersion 的唯一迁移跑道。
/// </summary>
public sealed class SqliteDataStoreDefinition
{
    public SqliteDataStoreDefinition(int applicationId, int currentUserVersion,
        IReadOnlyList<SqliteMigration> migrations, string? schema = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(currentUserVersion, 1);
        ArgumentNullException.ThrowIfNull(migrations);
        // Together with the sort and check below, this makes the targets exactly 1..N, each once.
        // For N=3, [3,1,2] sorts to [1,2,3], while [1,1,3] fails at the second step.
        if (migrations.Count != currentUserVersion)
            throw new ArgumentException(
                $"迁移步数量 {migrations.Count} 与当前版本 {currentUserVersion} 不符, 跑道必须从 1 连续到当前版本.",
                nameof(migrations));

        // Copied so that sorting leaves the caller's list untouched and later changes to it have
        // no effect.
        var ordered = new SqliteMigration[migrations.Count];
        for (var index = 0; index < migrations.Count; index++)
        {
            var migration = migrations[index];
            ArgumentNullException.ThrowIfNull(migration);
            ordered[index] = migration;
        }

        Array.Sort(ordered, (left, right) => left.TargetVersion.CompareTo(right.TargetVersion));
        for (var index = 0; index < ordered.Length; index++)
            if (ordered[index].TargetVersion != index + 1)
                throw new ArgumentException(
                    $"迁移步的目标版本必须是 1 到 {currentUserVersion} 的连续整数, 实际第 {index + 1} 步是 {ordered[index].TargetVersion}.",
                    nameof(migrations));

        ApplicationId = applicationId;
        CurrentUserVersion = currentUserVersion;
        Migrations = ordered;
        Schema = schema;
    }

    public int ApplicationId { get; }

    public int CurrentUserVersion { get; }

    public IReadOnlyList<SqliteMigration> Migrations { get; }

    public string? Schema { get; }

    public static int CreateApplicationId(string signature)
    {
        ArgumentNullException.ThrowIfNull(signature);
        if (signature.Length != 4)
            throw new ArgumentException("application_id 必须由四个 ASCII 字符构造。", nameof(signature));
        // Packs the four characters big-endian, first one in the top byte: "ABCD" gives
        // 0x41424344. Capping at 0x7E keeps the result positive.
        var value = 0;
        foreach (var character in signature)
        {
            if (character is < (char)0x20 or > (char)0x7E)
                throw new ArgumentException("application_id 只接受可打印 ASCII 字符。", nameof(signature));
            value = (value << 8) | character;
        }

        return value;
    }
}

/// <summary>
/// Carries Kind, so callers can tell missing, foreign, future, mismatched and failed-migration
/// cases apart, along with the full database path.
/// </summary>
public sealed class SqliteDataStoreException : Exception
{
    public SqliteDataStoreException(SqliteDataStoreErrorKind kind, string databaseFilePath, string message)
        : this(kind, databaseFilePath, message, null)
    {
    }

    public SqliteDataStoreException(SqliteDataStoreErrorKind kind, string databaseFilePath, string message,
        Exception? innerException) : base(message, innerException)
    {
        Kind = kind;
        DatabaseFilePath = databaseFilePath;
    }

    public SqliteDataStoreErrorKind Kind { get; }

    public string DatabaseFilePath { get; }
}
