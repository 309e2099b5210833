using Microsoft.Extensions.Logging;

namespace Nvr;

/// <summary>
/// Spreads the rough recording load over the configured recording drives, decides which one a new
/// file goes on, keeps old recordings under each drive's quota, deletes the oldest when space runs
/// short, and watches that every drive is usable.
/// </summary>
public sealed class StorageKeeper : IDisposable
{
    public sealed class VolumeState
    {
        public required string Path { get; init; }
        public long LimitBytes { get; init; }
        public string NetworkUser { get; init; } = "";

        /// <summary>-1 when the drive can't be measured.</summary>
        public long DiskFree { get; set; } = -1;
        public long DiskTotal { get; set; } = -1;
        public long UsedBytes { get; set; }

        /// <summary>How many more bytes may be written before the drive is considered full.</summary>
        public long Room { get; set; }
        /// <summary>Null when the drive is usable.</summary>
        public string? Problem { get; set; }
        /// <summary>The oldest recording still on this drive.</summary>
        public DateTime? OldestUtc { get; set; }
    }

    /// <summary>How often the drives are looked at.</summary>
    public static TimeSpan CheckInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Never fill a drive below this much left free.</summary>
    public static long MinimumRoom { get; set; } = 512L << 20;

    /// <summary>When making room, delete down to this much free.</summary>
    public static long RoomToMake { get; set; } = 2L << 30;

    /// <summary>A file younger than this is still being written; it is never deleted.</summary>
    private static readonly TimeSpan Settled = TimeSpan.FromMinutes(2);

    /// <summary>How often the retention settings are applied against the recordings.</summary>
    public static TimeSpan RetentionInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How often the rough load of each drive is written to the log.</summary>
    public static TimeSpan LoadLogInterval { get; set; } = TimeSpan.FromMinutes(10);

    private readonly NvrConfig _config;
    private readonly NvrJournal? _journal;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _sync = new();
    private List<VolumeState> _volumes = new();
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    private bool _full;
    private volatile bool _retentionSoon;

    /// <summary>
    /// What each writing stream puts on a drive now: the drive and how many bytes a second. Lets the
    /// overview show which drive is doing the work.
    /// </summary>
    private readonly Dictionary<object, (string Drive, long BytesPerSecond)> _writers =
        new(ReferenceEqualityComparer.Instance);
    private DateTime _lastRetentionUtc = DateTime.MinValue;
    private DateTime _lastLoadLogUtc = DateTime.MinValue;

    public StorageKeeper(NvrConfig config, NvrJournal journal, ILogger log)
    {
        _config = config;
        _journal = journal;
        _log = log;
    }

    public IReadOnlyList<VolumeState> Volumes { get { lock (_sync) return _volumes; } }

    public bool Full { get { lock (_sync) return _full; } }

    /// <summary>
    /// The drive a recording will start on: the usable drive with the most room left.
    /// </summary>
    public string? RootForNewFile()
    {
        lock (_sync)
        {
            if (_full) return null;
            return _volumes.Where(v => v.Problem == null && v.Room >= MinimumRoomOf(v))
                           .MaxBy(v => v.Room)?.Path;
        }
    }

    /// <summary>
    /// Picks the drive a recording segment should now be written to - the usable drive the load is
    /// lightest on - and registers what that writer puts on it, so another drive can be chosen for
    /// the next segment. A writer placed before is first taken off the drive it was on.
    /// </summary>
    public string? PlaceFile(object writer, long bytesPerSecond, out bool moved)
    {
        moved = false;
        lock (_sync)
        {
            // The writer's old load comes off before the drives are compared, otherwise it would
            // weigh against the drive it is already on; when storage is full or no drive
            // qualifies, the writer is left registered nowhere.
            _writers.Remove(writer, out var was);
            if (_full) return null;
            var candidates = _volumes.Where(v => v.Problem == null && v.Room >= MinimumRoomOf(v)).ToList();
            if (candidates.Count == 0) return null;
            // A rate of zero or less is counted as one byte a second, so an idle or unmeasured
            // writer still counts as placed on a drive.
            var rate = Math.Max(1, bytesPerSecond);
            // What each drive is carrying with this writer added, compared with how much the drive can
            // carry - so a small drive that is fine on its own is not overloaded for the sake of not
            // changing drive, and a big drive with room for more is not left out. Among equals, the one
            // with the most room left is taken.
            var target = candidates
                .OrderBy(v => (WriteRateOn(v.Path) + rate) / WeightOf(v))
                .ThenByDescending(v => v.Room)
                .First();
            _writers[writer] = (target.Path, rate);
            // A writer placed for the first time has no previous drive, so it never counts as
            // moved.
            moved = was.Drive != null && !string.Equals(was.Drive, target.Path, StringComparison.OrdinalIgnoreCase);
            return target.Path;
        }
    }

    /// <summary>Call when a writing stream stops, to take its load off its drive.</summary>
    public void WriterStopped(object writer)
    {
        lock (_sync) _writers.Remove(writer);
    }

    private double WriteRateOn(string path)
    {
        double total = 0;
        foreach (var (drive, rate) in _writers.Values)
            if (string.Equals(drive, path, StringComparison.OrdinalIgnoreCase)) total += rate;
        return total;
    }

    /// <summary>
    /// How much a drive is worth when balancing the load, so the load goes towards what each drive
    /// can take. The drive's quota, or its disk size with none set, in gigabytes and not less than one.
    /// </summary>
    private static double WeightOf(VolumeState v)
    {
        long capacity = CapacityOf(v);
        // With no quota and an unmeasurable disk, capacity is zero and the room left stands in for
        // it.
        if (capacity <= 0) capacity = v.Room;
        // A 500 GB drive weighs 500 and a 200 MB one weighs 1, the floor, so the division in the
        // placement ordering never uses zero.
        return Math.Max(1.0, capacity / (double)(1L << 30));
    }

    /// <summary>
    /// The rough load the writing streams put on each drive now: bytes a second and how many streams.
    /// </summary>
    public IReadOnlyDictionary<string, (long BytesPerSecond, int Streams)> WriteLoad()
    {
        lock (_sync)
        {
            return _writers.Values
                .GroupBy(w => w.Drive, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (g.Sum(w => w.BytesPerSecond), g.Count()),
                              StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// How much room a drive must have left to be written to: a twentieth of what it holds, no more
    /// than <see cref="MinimumRoom"/> and not less than a megabyte.
    /// </summary>
    public static long MinimumRoomOf(VolumeState v) => Math.Max(1 << 20,
        Math.Min(MinimumRoom, CapacityOf(v) / 20));

    /// <summary>
    /// How much room to make on a full drive: a tenth of what it holds, no more than
    /// <see cref="RoomToMake"/> and not less than two megabytes.
    /// </summary>
    public static long RoomToMakeOf(VolumeState v) => Math.Max(2 << 20,
        Math.Min(RoomToMake, CapacityOf(v) / 10));

    /// <summary>
    /// How much a drive holds - its quota, or, with none set, its disk - for working out how much room
    /// must be kept ahead of the recording.
    /// </summary>
    private static long CapacityOf(VolumeState v) => v.LimitBytes > 0 ? v.LimitBytes : Math.Max(0, v.DiskTotal);

    /// <summary>
    /// How much of the disk to hold back from the recordings so something else on the machine can be
    /// written without the recorder stopping for it - the system, a plug-in script writing its own
    /// files, a stray download. The larger of a fiftieth of the disk and one gigabyte, so on a small
    /// disk it is not most of the disk and on a large one it is not nothing.
    /// </summary>
    public static long ReserveFor(long diskTotal) => Math.Max(1L << 30, diskTotal / 50);

    public void Start()
    {
        try { Check(); }
        catch (Exception e) { _log.LogError(e, "Storage check failed"); }
        _thread = new Thread(Run) { IsBackground = true, Name = "Storage keeper" };
        _thread.Start();
    }

    public void CheckSoon(bool retention = false)
    {
        if (retention) _retentionSoon = true;
        _wake.Set();
    }

    /// <summary>
    /// Works out, per camera, how long to keep its recordings and deletes everything older - the
    /// "Delete video after" setting, and the global "Delete scheduled video after" one for the
    /// scheduled recordings that are not keeping an event. A camera's own setting, when it has one,
    /// is used instead of the global period. When a camera is removed, its recordings go with it on
    /// the global schedule.
    /// </summary>
    private void ApplyRetention()
    {
        if (_journal == null) return;
        // A pending request from CheckSoon runs retention at once; otherwise it runs at most once
        // per RetentionInterval.
        if (!_retentionSoon && DateTime.UtcNow - _lastRetentionUtc < RetentionInterval) return;
        _retentionSoon = false;
        // Taking the time before deleting means a long run does not push the next one back by its
        // own length.
        _lastRetentionUtc = DateTime.UtcNow;

        int scheduledDays, allDays;
        List<(string Id, string Name, int ScheduledDays, int AllDays, bool OwnSetting,
              TimeSpan PreMotion, TimeSpan PostMotion)> cameras;
        List<string> roots;
        lock (_config.Sync)
        {
            scheduledDays = _config.Storage.DeleteScheduledAfterDays;
            allDays = _config.Storage.DeleteAllAfterDays;
            cameras = _config.Cameras.Select(c =>
            {
                var own = c.Retention is { Override: true };
                return (c.Id, string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name,
                    own ? c.Retention!.DeleteScheduledAfterDays : scheduledDays,
                    own ? c.Retention!.DeleteAllAfterDays : allDays,
                    own,
                    TimeSpan.FromSeconds(Math.Clamp(c.Motion.PreMotionSeconds, 0, 120) + 2),
                    TimeSpan.FromSeconds(Math.Clamp(c.Motion.PostMotionSeconds, 0, 3600) + 5));
            }).ToList();
            // A recording played back inside another folder wouldn't be removed from the journal when
            // the file is deleted, so the recordings are only taken away inside a recording folder.
            roots = _config.Storage.Volumes.Select(v => _config.Resolve(v.Path))
                           .Concat(_config.Storage.PreviousPaths.Select(_config.Resolve))
                           .Append(_config.Resolve(_config.Storage.RecordingsPath))
                           .ToList();
        }
        // Nothing is deleted by retention unless at least one period, global or per camera, is
        // positive.
        if (scheduledDays <= 0 && allDays <= 0 && cameras.All(c => c.ScheduledDays <= 0 && c.AllDays <= 0)) return;

        foreach (var (id, name, days, all, own, preMotion, postMotion) in cameras.Where(c => c.AllDays > 0))
        {
            if (_stop.IsCancellationRequested) return;
            var cutoff = DateTime.UtcNow.AddDays(-all);
            // Only the camera id is captured here; the query is re-run each round because every
            // round removes what the last one returned.
            var (n, bytes) = DeleteAll(() => _journal.EndedBefore(cutoff, 200, id), roots);
            var events = _journal.RemoveEventsEndedBefore(cutoff, camera: id);
            if (n > 0 || events > 0)
                _log.LogInformation("Storage: {Camera}: deleted {Count} recording(s), {Size}, and {Events} event(s) older than {Days} day(s) (Delete video after{Own})",
                    name, n, NvrManagement.Size(bytes), events, all, own ? ", the camera's own setting" : "");
        }

        if (allDays > 0)
        {
            var cutoff = DateTime.UtcNow.AddDays(-allDays);
            // Passing the cameras still set up limits this pass to recordings of cameras that have
            // since been removed.
            var known = cameras.Select(c => c.Id).ToList();
            var (n, bytes) = DeleteAll(() => _journal.EndedBefore(cutoff, 200, null, known), roots);
            var events = _journal.RemoveEventsEndedBefore(cutoff, except: known);
            if (n > 0 || events > 0)
                _log.LogInformation("Storage: deleted {Count} recording(s), {Size}, and {Events} event(s) of cameras no longer set up, older than {Days} day(s) (Delete video after)",
                    n, NvrManagement.Size(bytes), events, allDays);
        }

        foreach (var (id, name, days, all, own, preMotion, postMotion) in cameras.Where(c => c.ScheduledDays > 0))
        {
            if (_stop.IsCancellationRequested) return;
            var cutoff = DateTime.UtcNow.AddDays(-days);
            var (n, bytes) = DeleteAll(() => _journal.ScheduledOnlyBefore(id, cutoff, preMotion, postMotion, 200), roots);
            if (n > 0)
                _log.LogInformation("Storage: {Camera}: deleted {Count} scheduled recording(s) without events, {Size}, older than {Days} day(s) (Delete scheduled video after{Own}); event video stays",
                    name, n, NvrManagement.Size(bytes), days, own ? ", the camera's own setting" : "");
        }
    }

    /// <summary>Deletes the recordings a query returns, until none are left or nothing can be deleted any more.</summary>
    private (int Deleted, long Freed) DeleteAll(Func<List<JournalRecording>> batch, List<string> roots)
    {
        int deleted = 0;
        long freed = 0;
        // At most 500 rounds, presumably of up to 200 recordings each, so one retention pass
        // cannot run unbounded; a round deleting nothing ends the loop, since the query would
        // return the same entries again.
        for (int rounds = 0; rounds < 500 && !_stop.IsCancellationRequested; rounds++)
        {
            var recordings = batch();
            if (recordings.Count == 0) break;
            int before = deleted;
            foreach (var r in recordings)
            {
                var size = DeleteRecording(r, roots);
                if (size >= 0) { deleted++; freed += size; }
            }
            if (deleted == before) break;
        }
        return (deleted, freed);
    }

    /// <summary>Deletes one recording's file and its journal entry; -1 when it could not be removed.</summary>
    private long DeleteRecording(JournalRecording r, List<string> roots)
    {
        long size = 0;
        try
        {
            var f = new FileInfo(r.Path);
            // A file already gone is still taken out of the journal, counted as zero bytes freed.
            if (f.Exists)
            {
                size = f.Length;
                f.Delete();
                // A recording outside every known root gets an empty root, so folder removal is
                // bounded only by its three-level limit.
                var root = roots.FirstOrDefault(x => r.Path.StartsWith(x, StringComparison.OrdinalIgnoreCase)) ?? "";
                DeleteEmptyFolders(f.Directory, root);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Storage: could not delete {Path}: {Message}", r.Path, e.Message);
            return -1;
        }
        // Only reached when the file is gone, so a file that could not be deleted keeps its
        // journal entry for a later pass.
        _journal!.RemoveRecording(r.Path);
        return size;
    }

    private void Run()
    {
        while (!_stop.IsCancellationRequested)
        {
            // Wakes on stop, on CheckSoon, or after CheckInterval at the latest.
            WaitHandle.WaitAny(new WaitHandle[] { _stop.Token.WaitHandle, _wake }, CheckInterval);
            if (_stop.IsCancellationRequested) return;
            try { Check(); }
            catch (Exception e) { _log.LogError(e, "Storage check failed"); }
        }
    }

    private void Check()
    {
        List<RecordingVolume> volumes;
        string whenFull;
        lock (_config.Sync)
        {
            volumes = _config.Storage.Volumes.Select(v => new RecordingVolume
            {
                Path = _config.Resolve(v.Path), LimitBytes = v.LimitBytes,
                NetworkUser = v.NetworkUser, NetworkPassword = v.NetworkPassword,
            }).ToList();
            whenFull = _config.Storage.WhenFull;
        }

        try { ApplyRetention(); }
        catch (Exception e) { _log.LogError(e, "Storage: applying the retention settings failed"); }

        // Each drive is measured after retention has run, so the room counted reflects what
        // retention freed.
        var states = volumes.Select(Look).ToList();
        // With "stopRecording" full drives are left as they are and recording stops instead.
        if (whenFull != StorageFullActions.StopRecording && _journal != null) MakeRoom(states);
        // The same rule as the placement methods, so a drive counted as not full is one a new file
        // can be placed on.
        bool full = !states.Any(v => v.Problem == null && v.Room >= MinimumRoomOf(v));

        bool was;
        lock (_sync)
        {
            was = _full;
            _full = full;
            // The list is replaced whole, never changed in place, so a reader holding the previous
            // list from Volumes sees a consistent set.
            _volumes = states;
        }
        if (full && !was)
            _log.LogError("Storage full: no recording volume has room left{Why} - recording has stopped",
                          whenFull == StorageFullActions.StopRecording ? " (set to stop recording when full)" : "");
        else if (!full && was)
            _log.LogInformation("Storage has room again - recording resumes");

        LogWriteLoad(states);
    }

    /// <summary>
    /// Once in a while, writes the rough load the recording streams put on each recording drive - as a
    /// check that the load really goes over several drives, and as a way to judge how many disks a
    /// number of cameras needs in practice.
    /// </summary>
    private void LogWriteLoad(List<VolumeState> states)
    {
        // With a single drive there is nothing to compare, so no load line is written.
        if (states.Count < 2 || DateTime.UtcNow - _lastLoadLogUtc < LoadLogInterval) return;
        var load = WriteLoad();
        if (load.Count == 0) return;
        _lastLoadLogUtc = DateTime.UtcNow;
        _log.LogInformation("Storage: writing {Load}", string.Join("; ", states.Select(v =>
            load.TryGetValue(v.Path, out var l) ? $"{v.Path}: {l.Streams} stream(s), {l.BytesPerSecond * 8.0 / 1_000_000:0.0} Mbps" : $"{v.Path}: nothing")));
    }

    private VolumeState Look(RecordingVolume v)
    {
        var s = new VolumeState { Path = v.Path, LimitBytes = v.LimitBytes, NetworkUser = v.NetworkUser };

        var problem = NvrStorage.TestWritable(v.Path);
        if (problem != null)
        {
            // An unreachable network share is reconnected before it is given up on.
            var connected = NvrStorage.ConnectShare(v.Path, v.NetworkUser, v.NetworkPassword);
            var again = NvrStorage.TestWritable(v.Path);
            // If the share still fails, the connection error is preferred as the reason, since it
            // usually says more than the write test.
            problem = again == null ? null : connected ?? again;
        }
        s.Problem = problem;

        if (NvrStorage.Space(v.Path) is { } space) { s.DiskFree = space.Free; s.DiskTotal = space.Total; }

        if (_journal != null)
        {
            (s.UsedBytes, s.OldestUtc) = _journal.Usage(v.Path);
        }

        s.Room = RoomOf(s);
        return s;
    }

    /// <summary>Room left to record into: what the quota and the disk each leave, whichever leaves less.</summary>
    private static long RoomOf(VolumeState v)
    {
        // An unmeasurable disk (DiskFree -1) sets no disk limit; the reserve is held back from the
        // free space, so 10 GB free on a 200 GB disk leaves 10 GB - 4 GB = 6 GB room.
        long disk = v.DiskFree < 0 ? long.MaxValue : v.DiskFree - ReserveFor(v.DiskTotal);
        long quota = v.LimitBytes > 0 ? v.LimitBytes - v.UsedBytes : long.MaxValue;
        long room = Math.Min(disk, quota);
        // With neither a measurable disk nor a quota there is nothing to bound the room, and it
        // counts as none rather than unlimited; a negative result is clamped to zero.
        return room == long.MaxValue ? 0 : Math.Max(0, room);
    }

    /// <summary>
    /// Deletes old recordings until every drive is back under its quota, and until there is disk
    /// space again where the disk is the limit.
    /// </summary>
    private void MakeRoom(List<VolumeState> states)
    {
        int deleted = 0;
        long freed = 0;

        // First each drive over its own quota is brought down to its quota minus the room to make,
        // using only its own recordings.
        foreach (var v in states.Where(v => v.Problem == null && v.LimitBytes > 0 && v.UsedBytes > v.LimitBytes))
        {
            var target = v.LimitBytes - RoomToMakeOf(v);
            DeleteOldest(new[] { v }, () => v.UsedBytes <= target, ref deleted, ref freed);
        }

        // A drive with neither a measurable disk nor a quota has no room that deleting could
        // raise, so it takes no part: deleting for it would empty it and still find no room.
        var usable = states.Where(v => v.Problem == null && (v.DiskFree >= 0 || v.LimitBytes > 0)).ToList();
        // Disk-wide deletion only starts when no usable drive can take a file, and stops as soon
        // as any one has RoomToMakeOf free; oldest recordings across all usable drives go first.
        if (usable.Count > 0 && !usable.Any(v => v.Room >= MinimumRoomOf(v)))
            DeleteOldest(usable, () => usable.Any(v => v.Room >= RoomToMakeOf(v)), ref deleted, ref freed);

        if (deleted > 0)
        {
            // Only the oldest times are refreshed; used bytes were already kept up to date while
            // deleting.
            foreach (var v in states) (_, v.OldestUtc) = _journal!.Usage(v.Path);
            var oldest = states.Where(v => v.OldestUtc != null).Select(v => v.OldestUtc).Min();
            _log.LogInformation("Storage: deleted the {Count} oldest recording(s), {Size}, to make room; recordings now go back to {Oldest}",
                                deleted, NvrManagement.Size(freed), oldest?.ToLocalTime().ToString("g") ?? "-");
        }
    }

    private void DeleteOldest(IReadOnlyList<VolumeState> volumes, Func<bool> enough, ref int deleted, ref long freed)
    {
        int rounds = 0;
        // At most 100 rounds of 50 recordings per call, so a journal that never frees enough
        // cannot keep the check thread here.
        while (!enough() && rounds++ < 100 && !_stop.IsCancellationRequested)
        {
            var oldest = _journal!.Oldest(volumes.Select(v => v.Path).ToList(), 50);
            if (oldest.Count == 0)
            {
                _log.LogWarning("Storage: no recordings left to delete on {Volumes}, and still no room",
                                string.Join(", ", volumes.Select(v => v.Path)));
                break;
            }
            bool any = false;
            foreach (var r in oldest)
            {
                if (enough()) break;
                // A recording under none of these drives' paths is skipped and kept in the
                // journal.
                var v = volumes.FirstOrDefault(x => r.Path.StartsWith(x.Path, StringComparison.OrdinalIgnoreCase));
                if (v == null) continue;
                // Nothing is freed by a file that is already gone.
                long size = 0;
                try
                {
                    var f = new FileInfo(r.Path);
                    if (f.Exists)
                    {
                        // Recorded just now; leave it alone, another drive or a later pass will get it.
                        if (DateTime.UtcNow - f.LastWriteTimeUtc < Settled) continue;
                        size = f.Length;
                        f.Delete();
                        DeleteEmptyFolders(f.Directory, v.Path);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Leave the entry in the journal so the next pass can try again.
                    _log.LogWarning("Storage: could not delete {Path}: {Message}", r.Path, e.Message);
                    continue;
                }
                _journal.RemoveRecording(r.Path);
                any = true;
                deleted++;
                freed += size;
                // The journal's size is taken off the quota count, while the measured file size is
                // added to disk free; a missing file still reduces used bytes.
                v.UsedBytes = Math.Max(0, v.UsedBytes - r.Bytes);
                if (v.DiskFree >= 0) v.DiskFree += size;
                v.Room = RoomOf(v);
            }
            if (!any) break;
        }
    }

    /// <summary>Removes the now empty folders a finished recording was in, up to the drive's root folder.</summary>
    private static void DeleteEmptyFolders(DirectoryInfo? folder, string root)
    {
        var rootDir = Path.TrimEndingDirectorySeparator(root);
        // At most three folder levels above the file are removed, and the loop stops at the
        // drive's root or at the first folder not empty.
        for (int up = 0; up < 3 && folder != null; up++, folder = folder.Parent)
        {
            if (string.Equals(Path.TrimEndingDirectorySeparator(folder.FullName), rootDir,
                              StringComparison.OrdinalIgnoreCase)) break;
            try
            {
                if (folder.EnumerateFileSystemInfos().Any()) break;
                folder.Delete();
            }
            catch (Exception) { break; }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The background thread is waited on for at most five seconds; a deletion still running
        // past that is left to stop on the cancelled token.
        _thread?.Join(TimeSpan.FromSeconds(5));
    }
}
