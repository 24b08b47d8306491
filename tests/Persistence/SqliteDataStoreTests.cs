/*
 * Tests a SQLite-backed store that opens a database file and checks its application_id and
 * user_version against a definition. It applies numbered migrations in order until the target
 * version is reached. Migrations come from SQL resources embedded in this assembly, and
 * Definition(n) takes the first n, so one file can be opened at version 1 and then at 2. Open
 * raises SqliteDataStoreException with a Kind for foreign, newer, missing or mismatched databases
 * and for failed migrations. Read-only opens never create or migrate.
 */
using Microsoft.Data.Sqlite;
using Qualarix.Persistence;

namespace Qualarix.Tests.Persistence;

public sealed class SqliteDataStoreTests : IDisposable
{
    /// <summary>
    /// The id is built from a four-character tag; the first test pins the resulting integer.
    /// </summary>
    private static readonly int ApplicationId = SqliteDataStoreDefinition.CreateApplicationId("QAFJ");
    /// <summary>
    /// Resources under this prefix become the migrations, which the first test expects to target
    /// versions 1 and 2.
    /// </summary>
    private static readonly IReadOnlyList<SqliteMigration> Migrations = SqliteMigration.FromEmbeddedResources(
        typeof(SqliteDataStoreTests).Assembly, "Qualarix.Tests.Persistence.Migrations.");

    private readonly TempFolder _temp = new();
    private readonly string _path;

    public SqliteDataStoreTests() => _path = _temp.Combine("journal.db");

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Take(version) relies on the migrations being ordered by target version, so Definition(2)
    /// holds steps 1 and 2.
    /// </summary>
    private static SqliteDataStoreDefinition Definition(int version) =>
        new(ApplicationId, version, Migrations.Take(version).ToList());

    /// <summary>
    /// Runs one statement with parameters bound by name and returns its first column as a long.
    /// </summary>
    private static long Scalar(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public void Open_CreatesStampsAndMigratesInSteps()
    {
        Assert.Equal([1, 2], Migrations.Select(m => m.TargetVersion));
        Assert.Equal(0x5141464A, ApplicationId);

        using (var store = SqliteDataStore.Open(_path, Definition(1)))
        {
            Assert.Equal((1, false), (store.UserVersion, store.IsReadOnly));
            Assert.Equal(ApplicationId, Scalar(store.Connection, "PRAGMA application_id;"));
            // The path holds a quote and a DROP TABLE. Because it is bound as $path, it is stored
            // as plain text, and changes() reports one inserted row.
            Assert.Equal(1, Scalar(store.Connection,
                "INSERT INTO rule (path) VALUES ($path); SELECT changes();", ("$path", "/usr/bin/curl'; DROP TABLE rule; --")));
        }

        // Reopening with Definition(2) runs only step 2 on the existing file. The earlier row
        // survives and now has action allow.
        using (var store = SqliteDataStore.Open(_path, Definition(2)))
        {
            Assert.Equal(2, store.UserVersion);
            Assert.Equal(2, Scalar(store.Connection, "PRAGMA user_version;"));
            Assert.Equal(1, Scalar(store.Connection, "SELECT COUNT(*) FROM rule WHERE path = $path AND action = $action;",
                ("$path", "/usr/bin/curl'; DROP TABLE rule; --"), ("$action", "allow")));
            using var command = store.Connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode;";
            // The store switches the database to write-ahead logging.
            Assert.Equal("wal", command.ExecuteScalar());
        }
    }

    [Fact]
    public void Open_FailedMigrationRollsBackToTheStoredVersion()
    {
        SqliteDataStore.Open(_path, Definition(1)).Dispose();
        // Step 2 creates a table and then fails on ALTER of a missing table, so the rollback must
        // also undo the CREATE.
        var broken = new SqliteDataStoreDefinition(ApplicationId, 2,
            [Migrations[0], new SqliteMigration(2, "CREATE TABLE added (a); ALTER TABLE missing ADD COLUMN b;")]);

        var error = Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(_path, broken));

        Assert.Equal(SqliteDataStoreErrorKind.MigrationFailed, error.Kind);
        Assert.IsType<SqliteException>(error.InnerException);
        // The file is still usable at version 1, and sqlite_master has no entry for the added
        // table.
        using var store = SqliteDataStore.Open(_path, Definition(1));
        Assert.Equal(0, Scalar(store.Connection, "SELECT COUNT(*) FROM sqlite_master WHERE name = $name;", ("$name", "added")));
    }

    [Fact]
    public void Open_InitializesAnEmptyExistingFile()
    {
        // A zero-length file is treated as a new database and migrated, not refused as foreign.
        File.WriteAllBytes(_path, []);
        using var store = SqliteDataStore.Open(_path, Definition(2));
        Assert.Equal(2, store.UserVersion);
    }

    [Fact]
    public void Open_RefusesForeignOrNewerDatabaseWithoutChangingIt()
    {
        using (var other = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString()))
        {
            other.Open();
            using var command = other.CreateCommand();
            // application_id 7 marks the file as not this store's; the error carries both the id
            // and the path.
            command.CommandText = "PRAGMA application_id = 7; CREATE TABLE notes (text TEXT);";
            command.ExecuteNonQuery();
        }
        var foreign = Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(_path, Definition(2)));
        Assert.Equal((SqliteDataStoreErrorKind.ForeignDatabase, _path), (foreign.Kind, foreign.DatabaseFilePath));
        Assert.Contains("7", foreign.Message);

        // A table without any application_id is someone else's database too.
        var unstamped = _temp.Combine("unstamped.db");
        using (var other = new SqliteConnection($"Data Source={unstamped};Pooling=False"))
        {
            other.Open();
            using var command = other.CreateCommand();
            command.CommandText = "CREATE TABLE notes (text TEXT);";
            command.ExecuteNonQuery();
        }
        Assert.Equal(SqliteDataStoreErrorKind.ForeignDatabase,
            Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(unstamped, Definition(1))).Kind);

        var newer = _temp.Combine("newer.db");
        SqliteDataStore.Open(newer, Definition(2)).Dispose();
        // A file at version 2 is refused as FutureVersion under a definition that stops at 1, yet
        // it still opens read-only with Definition(2).
        var future = Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(newer, Definition(1)));
        Assert.Equal(SqliteDataStoreErrorKind.FutureVersion, future.Kind);
        using var store = SqliteDataStore.Open(newer, Definition(2), new SqliteDataStoreOpenOptions { ReadOnly = true });
        Assert.Equal(2, store.UserVersion);
    }

    [Fact]
    public void OpenReadOnly_ReadsOnlyAnExistingDatabaseAtTheCurrentVersion()
    {
        var readOnly = new SqliteDataStoreOpenOptions { ReadOnly = true };
        // A read-only open never creates a file: a missing file fails as MissingDatabase and is
        // still absent afterwards.
        var missing = Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(_path, Definition(1), readOnly));
        Assert.Equal(SqliteDataStoreErrorKind.MissingDatabase, missing.Kind);
        Assert.False(File.Exists(_path));

        File.WriteAllBytes(_path, []);
        // An empty file has user_version 0, which a read-only open will not migrate, so it counts
        // as a version mismatch.
        Assert.Equal(SqliteDataStoreErrorKind.VersionMismatch,
            Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(_path, Definition(1), readOnly)).Kind);

        using (var writable = SqliteDataStore.Open(_path, Definition(1)))
            Scalar(writable.Connection, "INSERT INTO rule (path) VALUES ($path); SELECT 0;", ("$path", "/usr/bin/git"));
        // A read-only open never migrates, so an older database is refused rather than upgraded.
        Assert.Equal(SqliteDataStoreErrorKind.VersionMismatch,
            Assert.Throws<SqliteDataStoreException>(() => SqliteDataStore.Open(_path, Definition(2), readOnly)).Kind);

        using var store = SqliteDataStore.Open(_path, Definition(1), readOnly);
        Assert.Equal((1, true), (store.UserVersion, store.IsReadOnly));
        Assert.Equal(1, Scalar(store.Connection, "SELECT COUNT(*) FROM rule;"));
        // Writes through a read-only store fail inside SQLite itself.
        Assert.Throws<SqliteException>(() => Scalar(store.Connection, "INSERT INTO rule (path) VALUES ($path); SELECT 0;", ("$path", "/bin/sh")));
    }

    [Fact]
    public void Definition_RequiresOneMigrationPerVersionAndPrintableApplicationId()
    {
        // A target of 2 with only step 1 leaves a gap, and steps 2 and 3 without step 1 overrun
        // the target; both definitions are refused.
        Assert.Throws<ArgumentException>(() => new SqliteDataStoreDefinition(ApplicationId, 2, [Migrations[0]]));
        Assert.Throws<ArgumentException>(() => new SqliteDataStoreDefinition(ApplicationId, 2, [Migrations[1], new SqliteMigration(3, "SELECT 1;")]));
        // The tag must be exactly four printable ASCII characters, so three characters or an
        // accented letter throw.
        Assert.Throws<ArgumentException>(() => SqliteDataStoreDefinition.CreateApplicationId("QAF"));
        Assert.Throws<ArgumentException>(() => SqliteDataStoreDefinition.CreateApplicationId("QA\u00E9J"));
        // Steps may be listed in any order.
        Assert.Equal([1, 2], new SqliteDataStoreDefinition(ApplicationId, 2, [Migrations[1], Migrations[0]]).Migrations.Select(m => m.TargetVersion));
    }
}
