/*
 * Keeps the firewall service's history in one SQLite file, opened by Initialize only after the
 * folder and file pass a link check and, on Windows, an owner check. Every query goes through
 * Execute or Read, or through AddKnownAsync's own transaction, and each of these holds _gate, so
 * calls from many threads share the one connection in turn. Rule changes are upserted by id,
 * domain lookups and traffic are folded into one row per program and day, and blocked connections
 * are appended as JSON. Capture intervals are opened, extended and closed through _capture.
 * History, ProgramHistory and Coverage read these back for reports.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Data.Sqlite;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Service.Properties;
using Qualarix.Persistence;

namespace Qualarix.AppFirewall.Service;

/// <summary>
/// The service's history database: rule changes (upserted by id, so a change moves from prepared
/// to applied or uncertain in place), known programs, blocked connections, domain activity,
/// traffic usage and the intervals capture ran. One connection serves every thread, one call at a
/// time.
/// </summary>
internal sealed class Journal : IDisposable
{
    /// <summary>
    /// Machine-wide, beside state.json; settable only so tests can use a temporary folder.
    /// </summary>
    public static string DirectoryPath { get; internal set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Qualarix", "AppFirewall");

    /// <summary>
    /// Schema version 1. The primary keys do the merging: changes by id, known by key, domains by
    /// program, domain and day, and usage by program, id and day, so the ON CONFLICT clauses below
    /// fold repeats into one row. NOCASE in SQLite folds only ASCII letters. Time columns hold Unix
    /// milliseconds from Stamp, and day holds whole days from Day.
    /// </summary>
    private const string Schema = """
        CREATE TABLE changes (id TEXT PRIMARY KEY, time INTEGER NOT NULL, state TEXT NOT NULL, record TEXT NOT NULL);
        CREATE INDEX changes_time ON changes (time);
        CREATE INDEX changes_state ON changes (state);
        CREATE TABLE known (key TEXT PRIMARY KEY COLLATE NOCASE);
        CREATE TABLE blocked (id INTEGER PRIMARY KEY AUTOINCREMENT, time INTEGER NOT NULL, path TEXT NOT NULL COLLATE NOCASE, event TEXT NOT NULL);
        CREATE INDEX blocked_time ON blocked (time);
        CREATE INDEX blocked_path ON blocked (path, time);
        CREATE TABLE domains (path TEXT NOT NULL COLLATE NOCASE, domain TEXT NOT NULL COLLATE NOCASE, day INTEGER NOT NULL,
            count INTEGER NOT NULL, last INTEGER NOT NULL, PRIMARY KEY (path, domain, day));
        CREATE INDEX domains_last ON domains (last);
        CREATE TABLE usage (path TEXT NOT NULL COLLATE NOCASE, id TEXT NOT NULL, day INTEGER NOT NULL,
            sent INTEGER NOT NULL, received INTEGER NOT NULL, last INTEGER NOT NULL, PRIMARY KEY (path, id, day));
        CREATE TABLE captures (id INTEGER PRIMARY KEY AUTOINCREMENT, start INTEGER NOT NULL, end INTEGER NOT NULL,
            description TEXT NOT NULL, closed INTEGER NOT NULL);
        """;

    /// <summary>
    /// Pairs the schema with an application id and version 1 for SqliteDataStore.Open, through the
    /// single migration that creates every table.
    /// </summary>
    private static readonly SqliteDataStoreDefinition Definition = new(
        SqliteDataStoreDefinition.CreateApplicationId("QAFJ"), 1, [new SqliteMigration(1, Schema)]);

    /// <summary>
    /// Held around every use of the shared connection and around every swap of _store.
    /// </summary>
    private readonly Lock _gate = new();
    private SqliteDataStore? _store;
    /// <summary>
    /// Id of the capture interval this run has open, or 0 when none is open. It is touched only
    /// through Interlocked, so it is read without _gate.
    /// </summary>
    private long _capture;

    /// <summary>
    /// Throws InvalidOperationException before Initialize has run or after Dispose. Only code that
    /// holds _gate reaches it.
    /// </summary>
    private SqliteConnection Connection => _store?.Connection ?? throw new InvalidOperationException(nameof(Initialize));

    /// <summary>
    /// The history is evidence of what the firewall did, so a folder or file that another user
    /// could have planted (a link, or on Windows one not owned by Administrators or SYSTEM) is
    /// refused rather than used.
    /// </summary>
    public void Initialize()
    {
        DirectoryInfo folder = new(DirectoryPath);
        if (folder.Exists && folder.LinkTarget is not null)
            throw new IOException(Strings.HistoryFolderIsLink);
        // Create does nothing if the folder already exists, so the owner check covers a new folder
        // and an existing one alike.
        folder.Create();
        if (OperatingSystem.IsWindows())
            CheckOwner(folder, Strings.HistoryFolderNoOwner, Strings.HistoryFolderNotAdminCreated);
        FileInfo file = new(Path.Combine(folder.FullName, "journal.db"));
        if (file.Exists && file.LinkTarget is not null)
            throw new IOException(Strings.HistoryFileIsLink);
        // A missing file skips the owner check and is left for SqliteDataStore.Open.
        if (file.Exists && OperatingSystem.IsWindows())
            CheckOwner(file, Strings.HistoryFileNoOwner, Strings.HistoryFileOwnerUntrusted);
        lock (_gate)
        {
            // Initialize may run again; the earlier store is disposed under the lock, so no query
            // uses a closed connection.
            _store?.Dispose();
            _store = SqliteDataStore.Open(file.FullName, Definition);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void CheckOwner(FileSystemInfo item, string noOwner, string untrusted)
    {
        SecurityIdentifier? owner;
        try
        {
            FileSystemSecurity security = item is DirectoryInfo directory
                ? directory.GetAccessControl(AccessControlSections.Owner)
                : ((FileInfo)item).GetAccessControl(AccessControlSections.Owner);
            owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException
            or IdentityNotMappedException or SystemException)
        {
            // Any failure to read or map the owner is handled as no owner, so the refusal below is
            // the same either way.
            owner = null;
        }
        if (owner is null)
            throw new IOException(noOwner);
        // Only the built-in Administrators group or LocalSystem is accepted as owner; any other
        // account, a single user's included, throws untrusted.
        if (!owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) && !owner.IsWellKnown(WellKnownSidType.LocalSystemSid))
            throw new IOException(untrusted);
    }

    /// <summary>
    /// The bare domain of an observation's Domain, without the " (looked up at ...)" note.
    /// </summary>
    public static string DomainName(string observationDomain)
    {
        // Cuts at the first " (" after position 0. "host (looked up at x)" gives "host". A string
        // without the note, or one that starts with " (", comes back whole.
        int note = observationDomain.IndexOf(" (", StringComparison.Ordinal);
        return note > 0 ? observationDomain[..note] : observationDomain;
    }

    /// <summary>
    /// Settles changes a crash left "prepared" against a fresh read: the rule as requested means
    /// the write landed (recovered), the rule as before means it did not (unchanged), anything
    /// else is uncertain. The rule found is kept as After.
    /// </summary>
    public async Task ReconcileAsync(FirewallStore firewall, CancellationToken token)
    {
        ChangeRecord[] prepared = Read("SELECT record FROM changes WHERE state = 'prepared' ORDER BY time",
            reader => DataJson.Read<ChangeRecord>(reader.GetString(0)));
        if (prepared.Length == 0) return;
        // One snapshot, read only when something is prepared, serves every record, so each one is
        // judged against the same rules.
        RuleSnapshot snapshot = await firewall.ReadAsync(token).ConfigureAwait(false);
        foreach (ChangeRecord record in prepared)
        {
            // Only an editable rule counts as live, so a policy rule with the same id is treated
            // as absent.
            RuleData? live = snapshot.Rules.SingleOrDefault(rule => rule.Id == record.RuleId && rule.Editable);
            // A null Requested is a deletion, which landed if no rule is found. Otherwise the live
            // rule must equal the request in canonical form.
            bool requested = record.Requested is null
                ? live is null
                : live is not null && RuleEdit.From(live).Canonical() == record.Requested.Canonical();
            // A null Before is a creation, so the old state is no rule. Otherwise the whole live
            // rule must hash like the recorded Before.
            bool before = record.Before is null
                ? live is null
                : live is not null && DataJson.Hash(live) == DataJson.Hash(record.Before);
            // Requested is tested first, so a request equal to the old rule reads as recovered.
            // Example: a deletion whose rule is still there and still hashes like Before gives
            // requested false and before true, so the state is unchanged.
            string state = requested ? "recovered" : before ? "unchanged" : "uncertain";
            // Saved under the same id, so the prepared row is replaced in place and the next
            // reconcile does not find it again.
            await SaveChangeAsync(record with { State = state, After = live }, token).ConfigureAwait(false);
        }
    }

    public Task SaveChangeAsync(ChangeRecord record, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Upsert by id. On a conflict only state and record are replaced, so time keeps the value
        // from the first save, and the time index and History keep the original order. The token
        // is checked once before the synchronous write.
        Execute("""
            INSERT INTO changes (id, time, state, record) VALUES ($id, $time, $state, $record)
            ON CONFLICT (id) DO UPDATE SET state = excluded.state, record = excluded.record
            """, ("$id", record.Id), ("$time", Stamp(record.Time)), ("$state", record.State),
            ("$record", DataJson.Write(record)));
        return Task.CompletedTask;
    }

    public ChangeRecord? FindChange(string id) =>
        Read("SELECT record FROM changes WHERE id = $id", reader => DataJson.Read<ChangeRecord>(reader.GetString(0)),
            ("$id", id)).FirstOrDefault();

    public IEnumerable<string> KnownPrograms() => Read("SELECT key FROM known", reader => reader.GetString(0));

    public Task AddKnownAsync(IEnumerable<string> keys, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            using SqliteTransaction transaction = Connection.BeginTransaction();
            using SqliteCommand command = Command("INSERT OR IGNORE INTO known (key) VALUES ($key)");
            command.Transaction = transaction;
            SqliteParameter key = command.Parameters.Add("$key", SqliteType.Text);
            foreach (string value in keys)
            {
                // A key already present in any ASCII case is skipped by INSERT OR IGNORE instead
                // of failing the batch.
                key.Value = value;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        return Task.CompletedTask;
    }

    public Task AddBlockedAsync(Observation observation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Execute("INSERT INTO blocked (time, path, event) VALUES ($time, $path, $event)",
            ("$time", Stamp(observation.Time)), ("$path", observation.Identity.Path), ("$event", DataJson.Write(observation)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lookups are counted per program, domain and day, so history over a range stays close
    /// without a row per lookup.
    /// </summary>
    public Task AddDomainAsync(string path, string domain, DateTimeOffset time, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Example: three lookups of one domain by one program on the same day leave one row with
        // count 3, and last is the latest stamp. max stops last from moving back when a lookup
        // arrives out of order.
        Execute("""
            INSERT INTO domains (path, domain, day, count, last) VALUES ($path, $domain, $day, 1, $last)
            ON CONFLICT (path, domain, day) DO UPDATE SET count = count + 1, last = max(last, excluded.last)
            """, ("$path", path), ("$domain", domain), ("$day", Day(time)), ("$last", Stamp(time)));
        return Task.CompletedTask;
    }

    public Task AddUsageAsync(string path, string id, long sent, long received, DateTimeOffset time, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Execute("""
            INSERT INTO usage (path, id, day, sent, received, last) VALUES ($path, $id, $day, $sent, $received, $last)
            ON CONFLICT (path, id, day) DO UPDATE SET sent = sent + excluded.sent, received = received + excluded.received,
                last = max(last, excluded.last)
            """, ("$path", path), ("$id", id), ("$day", Day(time)), ("$sent", sent), ("$received", received),
            ("$last", Stamp(time)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns four lists, each limited to limit rows on its own and newest first. The since filter
    /// tests each day row's last activity, so a row touched after since counts in full, including
    /// traffic from earlier that day. In SQLite a negative limit means no limit.
    /// </summary>
    public HistoryResponse History(DateTimeOffset since, int limit) => new(
        Read("""
            SELECT path, id, sum(sent), sum(received), max(last) FROM usage WHERE last >= $since
            GROUP BY path, id ORDER BY max(last) DESC LIMIT $limit
            """, reader => new UsageRow(reader.GetString(0), reader.GetString(1), reader.GetInt64(2), reader.GetInt64(3),
                Time(reader.GetInt64(4))), ("$since", Stamp(since)), ("$limit", limit)),
        Domains("", since, limit),
        Blocked("", since, limit),
        Read("SELECT record FROM changes WHERE time >= $since ORDER BY time DESC LIMIT $limit",
            reader => DataJson.Read<ChangeRecord>(reader.GetString(0)), ("$since", Stamp(since)), ("$limit", limit)));

    public ProgramHistoryResponse ProgramHistory(string path, DateTimeOffset since, int limit) =>
        new(Domains(path, since, limit), Blocked(path, since, limit));

    // An empty path selects every program.
    private DomainActivity[] Domains(string path, DateTimeOffset since, int limit) => Read("""
        SELECT path, domain, sum(count), max(last) FROM domains WHERE last >= $since AND ($path = '' OR path = $path)
        GROUP BY path, domain ORDER BY max(last) DESC LIMIT $limit
        """, reader => new DomainActivity(reader.GetString(0), reader.GetString(1), reader.GetInt64(2), Time(reader.GetInt64(3))),
        ("$since", Stamp(since)), ("$path", path), ("$limit", limit));

    /// <summary>
    /// Rows with the same millisecond are ordered by id descending, so the one inserted last comes
    /// first.
    /// </summary>
    private BlockedEvent[] Blocked(string path, DateTimeOffset since, int limit) => Read("""
        SELECT id, event FROM blocked WHERE time >= $since AND ($path = '' OR path = $path) ORDER BY time DESC, id DESC LIMIT $limit
        """, reader => new BlockedEvent(reader.GetInt64(0), DataJson.Read<Observation>(reader.GetString(1))),
        ("$since", Stamp(since)), ("$path", path), ("$limit", limit));

    /// <summary>
    /// Opens this run's capture interval; TouchCapture moves its end forward while capture runs
    /// and EndCapture closes it, so an interval left open by an earlier run marks an interruption.
    /// </summary>
    public void BeginCapture(string description, DateTimeOffset start)
    {
        // The new row starts with end equal to start and closed set to 0. RETURNING gives the new
        // id in the same statement.
        long id = Read("INSERT INTO captures (start, end, description, closed) VALUES ($start, $start, $description, 0) RETURNING id",
            reader => reader.GetInt64(0), ("$start", Stamp(start)), ("$description", description))[0];
        Interlocked.Exchange(ref _capture, id);
    }

    /// <summary>
    /// max keeps end from moving backwards if now is earlier than an earlier touch.
    /// </summary>
    public void TouchCapture(DateTimeOffset now) =>
        Execute("UPDATE captures SET end = max(end, $end) WHERE id = $id", ("$end", Stamp(now)), ("$id", Interlocked.Read(ref _capture)));

    public void EndCapture(DateTimeOffset end)
    {
        // The id is swapped to 0 before the update, so a later TouchCapture leaves this row alone.
        // closed = 1 is what stops Coverage from calling the interval interrupted.
        Execute("UPDATE captures SET end = max(end, $end), closed = 1 WHERE id = $id",
            ("$end", Stamp(end)), ("$id", Interlocked.Exchange(ref _capture, 0)));
    }

    /// <summary>
    /// Plain text for the report: the latest capture intervals, newest first, each marked in
    /// progress or interrupted where it did not close.
    /// </summary>
    public string Coverage()
    {
        long current = Interlocked.Read(ref _capture);
        // At most the 100 newest intervals by start, with id breaking ties.
        var intervals = Read("SELECT id, start, end, description, closed FROM captures ORDER BY start DESC, id DESC LIMIT 100",
            reader => (Id: reader.GetInt64(0), Start: Time(reader.GetInt64(1)), End: Time(reader.GetInt64(2)),
                Description: reader.GetString(3), Closed: reader.GetInt64(4) != 0));
        if (intervals.Length == 0) return Strings.NoCaptureIntervals;
        StringBuilder text = new();
        foreach (var interval in intervals)
        {
            // "u" prints the universal sortable form, and Time returns offset zero, so the times
            // shown are UTC. This run's open interval shows the in-progress text instead of its
            // last touched end.
            text.Append(interval.Start.ToString("u", CultureInfo.InvariantCulture)).Append(" – ")
                .Append(interval.Id == current ? Strings.InProgress : interval.End.ToString("u", CultureInfo.InvariantCulture))
                .Append(": ").Append(interval.Description);
            // An open row that is not this run's was never passed to EndCapture, so the run that
            // opened it stopped early.
            if (!interval.Closed && interval.Id != current) text.Append(". ").Append(Strings.CaptureInterrupted);
            text.AppendLine();
        }
        return text.ToString();
    }

    private static long Stamp(DateTimeOffset time) => time.ToUnixTimeMilliseconds();

    /// <summary>
    /// Whole UTC days since the Unix epoch, used in the domain and usage keys. For example, 200,000
    /// seconds divided by 86,400 gives day 2.
    /// </summary>
    private static long Day(DateTimeOffset time) => time.ToUnixTimeSeconds() / 86_400;

    private static DateTimeOffset Time(long stamp) => DateTimeOffset.FromUnixTimeMilliseconds(stamp);

    /// <summary>
    /// Builds a command on the shared connection without taking the lock, because every caller
    /// already holds _gate.
    /// </summary>
    private SqliteCommand Command(string sql, params (string Name, object Value)[] parameters)
    {
        SqliteCommand command = Connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        lock (_gate)
        {
            using SqliteCommand command = Command(sql, parameters);
            command.ExecuteNonQuery();
        }
    }

    private T[] Read<T>(string sql, Func<SqliteDataReader, T> row, params (string Name, object Value)[] parameters)
    {
        // Copies every row into an array while _gate is still held, so no reader is used after the
        // lock is released.
        lock (_gate)
        {
            using SqliteCommand command = Command(sql, parameters);
            using SqliteDataReader reader = command.ExecuteReader();
            List<T> rows = [];
            while (reader.Read()) rows.Add(row(reader));
            return [.. rows];
        }
    }

    public void Dispose()
    {
        // Setting _store to null makes later calls fail through Connection; Initialize can open
        // the store again.
        lock (_gate)
        {
            _store?.Dispose();
            _store = null;
        }
    }
}
