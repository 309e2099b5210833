using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// The recorder's memory about its own past: every recording kept and every event, in a database next to the
/// folders being filled.
///
/// <para>
/// This is what lets the client <i>look</i> at a camera. A folder on its own does not tell at a glance whether
/// the image is there; the recordings table does, and events and recordings hang off the same camera name and
/// the same moment. The timeline is drawn from it, and quota and retention choose from it what to forget.
/// </para>
/// <para>
/// It is <i>built</i>, not trusted. <see cref="IndexFolder"/> walks the spool and adds every finished recording
/// it does not know about, so a recorder that crashed mid-write or a drive that was unplugged all end up in the
/// same place: recordings exist, because the files do, and the index can be thrown away without losing anything.
/// </para>
/// </summary>
public sealed class NvrJournal : IDisposable
{
    /// <summary>The file name of the database inside its directory.</summary>
    public const string FileName = "journal.db";

    /// <summary>Where the database is.</summary>
    public string Path { get; }

    /// <summary>
    /// A file is still being written until it has sat still for this long; the indexing skips those, and
    /// finds them next time.
    /// </summary>
    public static TimeSpan SettleTime { get; set; } = TimeSpan.FromMinutes(1);

    private readonly Microsoft.Data.Sqlite.SqliteConnection _db;
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    /// <summary>The condition that matches paths under a root bound as <c>$root</c>.</summary>
    private const string UnderRoot = "substr(path, 1, length($root)) = $root COLLATE NOCASE";
    private readonly object _sync = new();
    private bool _disposed;

    /// <summary>Opens (creating if absent) the database in <paramref name="directory"/>.</summary>
    public NvrJournal(string directory, Microsoft.Extensions.Logging.ILogger log)
    {
        _log = log;
        System.IO.Directory.CreateDirectory(directory);
        Path = System.IO.Path.Combine(directory, FileName);
        _db = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = Path,
            // One connection, one owner; pooling is for servers.
            Pooling = false,
        }.ToString());
        _db.Open();

        // WAL so the client can read while the recorder writes, and NORMAL because losing the last transaction
        // in a power cut loses no RECORDING — the index is rebuilt from the files, which is the whole point.
        // Not foreign keys: an event and a recording are independent facts.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        // Times are stored as DateTime ticks in UTC, so integer comparisons order them the same
        // way the DateTimes order.
        Exec("""
             CREATE TABLE IF NOT EXISTS events (
                   id INTEGER PRIMARY KEY AUTOINCREMENT,
                   camera TEXT NOT NULL, kind TEXT NOT NULL, source TEXT NOT NULL, detail TEXT NOT NULL,
                   start_utc INTEGER NOT NULL, end_utc INTEGER);
               CREATE INDEX IF NOT EXISTS events_by_time ON events(start_utc);
               CREATE TABLE IF NOT EXISTS recordings (
                   id INTEGER PRIMARY KEY AUTOINCREMENT,
                   camera TEXT NOT NULL, profile TEXT NOT NULL, path TEXT NOT NULL UNIQUE,
                   start_utc INTEGER NOT NULL, end_utc INTEGER NOT NULL, bytes INTEGER NOT NULL);
               CREATE INDEX IF NOT EXISTS recordings_by_time ON recordings(camera, profile, end_utc);
               CREATE INDEX IF NOT EXISTS recordings_by_start ON recordings(start_utc);
               CREATE INDEX IF NOT EXISTS events_by_camera ON events(camera, start_utc);
             """);

        // An event with no end — the process died mid-event — is CLOSED at its start rather than left open
        // forever: an open interval would swallow every lookup after it and keep every recording beside it.
        var closed = Exec("UPDATE events SET end_utc = start_utc WHERE end_utc IS NULL;");
        // Closing runs only at open, before any event of this run exists, so every NULL end found
        // then belongs to an earlier process.
        if (closed > 0) _log.LogInformation("Journal: {Count} event(s) left open by the last run were closed", closed);
    }

    // ---------------------------------------------------------------- events

    /// <summary>Records an event that began now; returns the row id <see cref="EventEnded"/> closes.</summary>
    public long EventStarted(string camera, string kind, string source, string detail, DateTime startUtc)
    {
        lock (_sync)
        {
            if (_disposed) return 0;
            try
            {
                using var cmd = Command(
                    "INSERT INTO events(camera, kind, source, detail, start_utc) VALUES($c,$k,$s,$d,$t); SELECT last_insert_rowid();",
                    ("$c", camera), ("$k", kind), ("$s", source), ("$d", detail), ("$t", startUtc.Ticks));
                // last_insert_rowid is per connection. The single connection and the lock make it
                // the id of this insert.
                return (long)cmd.ExecuteScalar()!;
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                _log.LogError(ex, "Journal: could not record an event");
                // A failed insert returns 0, which EventEnded ignores, so a start and end pair
                // stays harmless.
                return 0;
            }
        }
    }

    /// <summary>Ends the open event <paramref name="id"/> (already-ended and non-existent ids do nothing).</summary>
    public void EventEnded(long id, DateTime endUtc)
    {
        // Ids from failed or disposed starts are 0 and need no database round trip.
        if (id <= 0) return;
        lock (_sync)
        {
            if (_disposed) return;
            try
            {
                using var cmd = Command(
                    "UPDATE events SET end_utc = $t WHERE id = $id AND end_utc IS NULL;",
                    ("$t", endUtc.Ticks), ("$id", id));
                cmd.ExecuteNonQuery();
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                _log.LogError(ex, "Journal: could not close event {Id}", id);
            }
        }
    }

    /// <summary>Events that happened in any of <paramref name="cameras"/> in a window, newest first.</summary>
    public List<JournalEvent> Events(IReadOnlyCollection<string> cameras, DateTime fromUtc, DateTime toUtc, int limit)
    {
        if (cameras.Count == 0) return new List<JournalEvent>();
        lock (_sync)
        {
            if (_disposed) return new List<JournalEvent>();
            // Each camera gets its own numbered parameter ($c0, $c1…). Only those names enter the
            // SQL text; the camera names themselves are bound as values.
            var names = cameras.Select((_, i) => "$c" + i).ToArray();
            using var cmd = Command(
                "SELECT id, camera, kind, source, detail, start_utc, end_utc FROM events "
                + $"WHERE camera COLLATE NOCASE IN ({string.Join(",", names)}) "
                + "AND start_utc <= $to AND (end_utc IS NULL OR end_utc >= $from) "
                + "ORDER BY start_utc DESC LIMIT $n;",
                ("$from", fromUtc.Ticks), ("$to", toUtc.Ticks), ("$n", Math.Clamp(limit, 1, 10000)));
            int i = 0;
            // The collection is enumerated in the same order as the names were made, so $c0 gets
            // the first camera.
            foreach (var name in cameras) cmd.Parameters.AddWithValue(names[i++], name);
            using var reader = cmd.ExecuteReader();
            var result = new List<JournalEvent>();
            while (reader.Read())
                result.Add(new JournalEvent(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), reader.GetString(4), Utc(reader.GetInt64(5)),
                    reader.IsDBNull(6) ? null : Utc(reader.GetInt64(6))));
            return result;
        }
    }

    // ---------------------------------------------------------------- recordings

    /// <summary>Records a finished (or indexed) recording; re-recording the same path replaces the old row.</summary>
    public void RecordingFinished(string camera, string profile, string path, DateTime startUtc, DateTime endUtc)
    {
        // An empty or reversed span is not a recording and is dropped without a row.
        if (endUtc <= startUtc) return;
        long size = 0;
        // If the file is already gone or unreadable, the row is still written with 0 bytes, so
        // quota sums count it as nothing.
        try { size = new System.IO.FileInfo(path).Length; }
        catch (Exception) { /* may have been pruned between the finish and the insert */ }
        lock (_sync)
        {
            if (_disposed) return;
            try
            {
                using var cmd = Command(
                    "INSERT INTO recordings(camera, profile, path, start_utc, end_utc, bytes) "
                    + "VALUES($c,$p,$f,$s,$e,$b) ON CONFLICT(path) DO UPDATE SET start_utc=$s, end_utc=$e, bytes=$b;",
                    ("$c", camera), ("$p", profile), ("$f", path), ("$s", startUtc.Ticks), ("$e", endUtc.Ticks), ("$b", size));
                cmd.ExecuteNonQuery();
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                _log.LogError(ex, "Journal: could not index {Path}", path);
            }
        }
    }

    /// <summary>Recordings overlapping <paramref name="fromUtc"/>–<paramref name="toUtc"/>; null profile = all.</summary>
    public List<JournalRecording> Recordings(string camera, string? profile, DateTime fromUtc, DateTime toUtc)
    {
        var result = new List<JournalRecording>();
        lock (_sync)
        {
            if (_disposed) return result;
            using var cmd = Command(
                "SELECT camera, profile, path, start_utc, end_utc, bytes FROM recordings "
                + "WHERE camera = $c COLLATE NOCASE AND ($p IS NULL OR profile = $p COLLATE NOCASE) "
                + "AND end_utc >= $from AND start_utc <= $to ORDER BY start_utc LIMIT 20000;",
                ("$c", camera), ("$p", (object?)profile ?? DBNull.Value), ("$from", fromUtc.Ticks), ("$to", toUtc.Ticks));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(new JournalRecording(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    Utc(reader.GetInt64(3)), Utc(reader.GetInt64(4)), reader.GetInt64(5)));
        }
        return result;
    }

    /// <summary>
    /// Whether each interval of <paramref name="boundaries"/> (n boundaries give n-1 intervals) has ANY footage
    /// from <paramref name="cameras"/>; <see cref="System.DateTime.Kind"/>s may differ from UTC (local days are
    /// fine). One indexed probe per interval — the timeline's segment lookups use an index, never a scan.
    /// </summary>
    public List<bool> RecordedIntervals(IReadOnlyCollection<string> cameras, IReadOnlyList<DateTime> boundaries)
    {
        var flags = new List<bool>();
        // With fewer than two boundaries there is no interval, so the list is empty.
        if (boundaries.Count < 2) return flags;
        lock (_sync)
        {
            // The result still has one false per interval, so callers can always index the list by
            // interval, even when nothing can be looked up.
            if (_disposed || cameras.Count == 0) return boundaries.Skip(1).Select(_ => false).ToList();
            var names = cameras.Select((_, i) => "$c" + i).ToArray();
            using var cmd = Command(
                "SELECT EXISTS (SELECT 1 FROM recordings INDEXED BY recordings_by_start "
                + $"WHERE start_utc >= $floor AND start_utc < $to AND end_utc > $from AND camera COLLATE NOCASE IN ({string.Join(",", names)}));");
            int i = 0;
            foreach (var name in cameras) cmd.Parameters.AddWithValue(names[i++], name);
            var floor = cmd.Parameters.Add("$floor", Microsoft.Data.Sqlite.SqliteType.Integer);
            var from = cmd.Parameters.Add("$from", Microsoft.Data.Sqlite.SqliteType.Integer);
            var to = cmd.Parameters.Add("$to", Microsoft.Data.Sqlite.SqliteType.Integer);
            // There is one probe per adjacent pair of boundaries, in order, so flags[k] covers
            // boundaries[k] to boundaries[k+1]. For example, 25 hourly boundaries give 24 flags.
            for (int k = 0; k + 1 < boundaries.Count; k++)
            {
                // ToUniversalTime treats Local and Unspecified values as local time, so boundaries
                // given as local midnights are turned into the UTC ticks that the rows store.
                var f = boundaries[k].ToUniversalTime();
                var t = boundaries[k + 1].ToUniversalTime();
                floor.Value = f.AddDays(-1).Ticks;                 // recordings are at most a day long, so nothing older reaches in
                from.Value = f.Ticks;
                to.Value = t.Ticks;
                flags.Add(Convert.ToInt64(cmd.ExecuteScalar()) != 0);
            }
        }
        return flags;
    }

    /// <summary>The directory-with-separator prefix both ordinal-compare queries use.</summary>
    private static string Prefix(string root)
        => root.EndsWith(System.IO.Path.DirectorySeparatorChar) || root.EndsWith(System.IO.Path.AltDirectorySeparatorChar)
            ? root : root + System.IO.Path.DirectorySeparatorChar;

    /// <summary>What <paramref name="root"/> (a recording folder, or a quota folder) is holding right now.</summary>
    public (long Bytes, DateTime? Oldest) Usage(string root)
    {
        lock (_sync)
        {
            if (_disposed) return (0, null);
            using var cmd = Command(
                "SELECT COALESCE(SUM(bytes), 0), MIN(start_utc) FROM recordings WHERE " + UnderRoot + ";",
                ("$root", Prefix(root)));
            using var reader = cmd.ExecuteReader();
            // An aggregate query always yields one row. With no matches, COALESCE turns SUM into 0
            // and MIN is NULL, which becomes a null Oldest.
            if (!reader.Read()) return (0, null);
            return (reader.GetInt64(0), reader.IsDBNull(1) ? null : Utc(reader.GetInt64(1)));
        }
    }

    /// <summary>The oldest recordings under any of <paramref name="roots"/>, for quota reclamation.</summary>
    public List<JournalRecording> Oldest(IReadOnlyList<string> roots, int limit)
    {
        var result = new List<JournalRecording>();
        if (roots.Count == 0) return result;
        lock (_sync)
        {
            if (_disposed) return result;
            var names = roots.Select((_, i) => "$r" + i).ToArray();
            // A row matches if its path lies under any one root, with each root's prefix bound as
            // its own parameter.
            var where = string.Join(" OR ", names.Select(n => $"substr(path, 1, length({n})) = {n} COLLATE NOCASE"));
            using var cmd = Command(
                "SELECT camera, profile, path, start_utc, end_utc, bytes FROM recordings WHERE " + where
                + " ORDER BY start_utc LIMIT $n;", ("$n", Math.Max(1, limit)));
            for (int i = 0; i < roots.Count; i++) cmd.Parameters.AddWithValue(names[i], Prefix(roots[i]));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(new JournalRecording(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    Utc(reader.GetInt64(3)), Utc(reader.GetInt64(4)), reader.GetInt64(5)));
        }
        return result;
    }

    /// <summary>
    /// Recordings that have finished before <paramref name="cutoffUtc"/> — how a RETENTION rule chooses what to
    /// forget. Optionally limited to one camera (<paramref name="camera"/>) or to every camera BUT a few
    /// (<paramref name="except"/>).
    /// </summary>
    public List<JournalRecording> EndedBefore(DateTime cutoffUtc, int limit, string? camera = null,
        IReadOnlyCollection<string>? except = null)
    {
        var (sql, parameters) = CameraFilter("camera", camera, except);
        // The filter's names ($cam, $x0…) never clash with $cut and $n, so the lists can simply be
        // joined.
        return Query("SELECT camera, profile, path, start_utc, end_utc, bytes FROM recordings WHERE end_utc < $cut"
            + sql + " ORDER BY start_utc LIMIT $n;",
            parameters.Append(("$cut", cutoffUtc.Ticks)).Append(("$n", Math.Max(1, limit))).ToArray());
    }

    private static (string Sql, List<(string Name, object Value)> Parameters) CameraFilter(
        string column, string? camera, IReadOnlyCollection<string>? except)
    {
        var parameters = new List<(string Name, object Value)>();
        if (camera != null)
        {
            parameters.Add(("$cam", camera));
            return (" AND " + column + " = $cam COLLATE NOCASE", parameters);
        }
        // With neither a camera nor exceptions, no condition is added and every camera matches. A
        // camera given together with exceptions uses only the camera.
        if (except == null || except.Count == 0) return ("", parameters);
        // The Select adds each $x parameter as a side effect. ToList forces it to run before the
        // parameter list is returned, so every name used in the SQL has a value.
        var names = except.Select((c, i) => { parameters.Add(("$x" + i, c)); return "$x" + i; }).ToList();
        return ($" AND {column} COLLATE NOCASE NOT IN ({string.Join(",", names)})", parameters);
    }

    /// <summary>
    /// The part of <see cref="EndedBefore"/> that no event needed: the oldest of <paramref name="camera"/>'s
    /// recordings that finished before <paramref name="cutoffUtc"/> and overlap NO event (padded by
    /// <paramref name="pre"/>/<paramref name="post"/>; an event still open counts as lasting until now).
    /// </summary>
    public List<JournalRecording> ScheduledOnlyBefore(
        string camera, DateTime cutoffUtc, TimeSpan pre, TimeSpan post, int limit)
        => Query(
            "SELECT r.camera, r.profile, r.path, r.start_utc, r.end_utc, r.bytes FROM recordings r "
            + "WHERE r.camera = $c COLLATE NOCASE AND r.end_utc < $cut "
            + "AND NOT EXISTS (  SELECT 1 FROM events e WHERE e.camera = $c COLLATE NOCASE "
            + "AND e.start_utc <= r.end_utc + $pre   AND COALESCE(e.end_utc, $now) >= r.start_utc - $post) "
            + "ORDER BY r.start_utc LIMIT $n;",
            ("$c", camera), ("$cut", cutoffUtc.Ticks), ("$pre", pre.Ticks), ("$post", post.Ticks),
            ("$now", DateTime.UtcNow.Ticks), ("$n", Math.Max(1, limit)));

    /// <summary>
    /// Forgets events that ENDED before <paramref name="cutoffUtc"/>, limited like <see cref="EndedBefore"/>;
    /// returns how many were removed.
    /// </summary>
    public int RemoveEventsEndedBefore(DateTime cutoffUtc, string? camera = null,
        IReadOnlyCollection<string>? except = null)
    {
        var (sql, parameters) = CameraFilter("camera", camera, except);
        lock (_sync)
        {
            if (_disposed) return 0;
            using var cmd = Command(
                "DELETE FROM events WHERE end_utc IS NOT NULL AND end_utc < $cut" + sql + ";",
                parameters.Append(("$cut", cutoffUtc.Ticks)).ToArray());
            return cmd.ExecuteNonQuery();
        }
    }

    private List<JournalRecording> Query(string sql, params (string Name, object Value)[] parameters)
    {
        var result = new List<JournalRecording>();
        lock (_sync)
        {
            if (_disposed) return result;
            using var cmd = Command(sql, parameters);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(new JournalRecording(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    Utc(reader.GetInt64(3)), Utc(reader.GetInt64(4)), reader.GetInt64(5)));
        }
        return result;
    }

    /// <summary>Forgets the row of <paramref name="path"/> (after a successful delete; unknown paths do nothing).</summary>
    public void RemoveRecording(string path)
    {
        lock (_sync)
        {
            if (_disposed) return;
            using var cmd = Command("DELETE FROM recordings WHERE path = $p;", ("$p", path));
            cmd.ExecuteNonQuery();
        }
    }

    private HashSet<string> IndexedPaths()
    {
        // Paths are compared ignoring case, matching the case-insensitive comparisons used
        // elsewhere in this walk.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        lock (_sync)
        {
            if (_disposed) return set;
            using var cmd = Command("SELECT path FROM recordings;");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) set.Add(reader.GetString(0));
        }
        return set;
    }

    /// <summary>
    /// Walks <paramref name="root"/> (camera/profile/date tree, exactly where the recorder spools) and records
    /// every complete recording the journal does not know about: length from the file itself, end from its
    /// mtime, start from the two. Returns how many were added. Safe to call again at any time — already-indexed
    /// paths are skipped, and a file still being written is left for next time.
    /// </summary>
    public int IndexFolder(string root, Func<string, string> cameraOf, Func<bool> stopping)
    {
        if (!System.IO.Directory.Exists(root)) return 0;
        // Known paths are read once before the walk, so rows added during this pass are not seen
        // by it. RecordingFinished's upsert keeps a repeat harmless.
        var known = IndexedPaths();
        int added = 0;
        // The settle point is fixed once for the whole walk, so every file is judged against the
        // same moment.
        var settled = DateTime.UtcNow - SettleTime;
        IEnumerable<string> files;
        // Inaccessible folders are skipped rather than failing the walk. An error at the root
        // itself is logged and counts as nothing added.
        try { files = System.IO.Directory.EnumerateFiles(root, "*.mp4", new System.IO.EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true }); }
        catch (Exception ex) { _log.LogWarning("Journal: cannot look in {Root}: {Message}", root, ex.Message); return 0; }
        foreach (var file in files)
        {
            // Stopping ends the walk early. The files not reached are picked up next time because
            // they are still unknown.
            if (stopping()) break;
            if (known.Contains(file)) continue;
            // Only files at camera/profile/date/file depth, and nothing still being written.
            var dateDir = System.IO.Path.GetDirectoryName(file);
            var profileDir = dateDir == null ? null : System.IO.Path.GetDirectoryName(dateDir);
            var cameraDir = profileDir == null ? null : System.IO.Path.GetDirectoryName(profileDir);
            // The parent of cameraDir must be the root itself, so only files exactly three folders
            // below root are taken. Shallower or deeper files are skipped even though the
            // enumeration reaches further.
            if (cameraDir == null || !string.Equals(System.IO.Path.GetDirectoryName(cameraDir)?.TrimEnd('\\', '/'),
                    root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var info = new System.IO.FileInfo(file);
                // A file modified after the settle point may still be growing, and an empty file
                // has nothing to scan. Both are left for a later pass.
                if (info.LastWriteTimeUtc > settled || info.Length == 0) continue;
                TimeSpan length;
                using (var recorded = RecordedFile.Open(file)) length = recorded.ScanDuration();
                // A zero or negative scanned length would make start equal or exceed end, which
                // RecordingFinished rejects anyway.
                if (length <= TimeSpan.Zero) continue;
                // The start is derived from the end. For example, an mtime of 12:10:00 and a
                // scanned length of 10 minutes give a start of 12:00:00.
                RecordingFinished(cameraOf(System.IO.Path.GetFileName(cameraDir)),
                    System.IO.Path.GetFileName(profileDir!), file,
                    info.LastWriteTimeUtc - length, info.LastWriteTimeUtc);
                added++;
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                _log.LogDebug("Journal: {File} not indexed: {Message}", file, ex.Message);
            }
        }
        return added;
    }

    /// <summary>
    /// Times are stored as bare ticks, so the UTC kind is restored on every read.
    /// </summary>
    private static DateTime Utc(long ticks) => new(ticks, DateTimeKind.Utc);

    private int Exec(string sql)
    {
        using var cmd = Command(sql);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the command and disposes it. All callers except the constructor hold _sync
    /// while using it.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteCommand Command(string sql, params (string Name, object Value)[] parameters)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_sync)
        {
            // Dispose can be called more than once. The flag is set under the same lock every
            // method checks, so no command starts after the connection is closed.
            if (_disposed) return;
            _disposed = true;
            _db.Dispose();
        }
    }
}
