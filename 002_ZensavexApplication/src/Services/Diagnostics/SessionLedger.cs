using System.Globalization;
using System.Text.Json;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// The child half of the supervision protocol (<c>Interface/Supervision.md</c>): maintains a marker per
/// running instance in the sessions folder, snapshots other instances' markers whose processes are gone
/// for the wind-up surface, and moves them aside once they are offered.
/// </summary>
/// <remarks>
/// <para>Everything here is best effort: a folder that can't be used leaves the product without
/// supervision, silently.</para>
/// </remarks>
public sealed class SessionLedger
{
    /// <summary>A marker this old whose process is gone is expunged unless a crash record within retention matches it.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(14);

    /// <summary>
    /// How far two recorded process start times may differ and still name the same process instance.
    /// </summary>
    internal static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan ClaimLockWait = TimeSpan.FromSeconds(2);

    internal const string ClaimedFolderName = "claimed";
    internal const string ClaimLockFileName = ".claim.lock";
    private const long MaxMarkerFileBytes = 64L * 1024;
    private const string FileNameTimeFormat = "yyyyMMdd'T'HHmmssfff'Z'";

    private readonly string _crashesDir;
    private readonly string _appVersion;
    private readonly string _build;
    private readonly TimeProvider _time;
    private readonly Func<int, ProcessIdentity> _probe;
    private volatile string? _ownMarkerPath;

    /// <param name="sessionsDir">The ledger folder.</param>
    /// <param name="crashesDir">The pre-crash ledger folder, for the retention exception.</param>
    /// <param name="time">The clock.</param>
    /// <param name="probe">Process lookup by pid, injectable for deterministic tests.</param>
    public SessionLedger(string sessionsDir, string crashesDir, string appVersion, string build,
        TimeProvider time, Func<int, ProcessIdentity> probe)
    {
        SessionsFolder = sessionsDir;
        _crashesDir = crashesDir;
        _appVersion = appVersion;
        _build = build;
        _time = time;
        _probe = probe;
    }

    /// <summary>The ledger folder, for diagnostics-copy inclusion.</summary>
    public string SessionsFolder { get; }

    /// <summary>The <see cref="ClaimedFolderName"/> child: claimed markers and the claim lock's home.</summary>
    public string ClaimedFolder => Path.Combine(SessionsFolder, ClaimedFolderName);

    /// <summary>The very first snapshot, taken once; null informs that none has been.</summary>
    public SessionSnapshot? StartupSnapshot { get; private set; }

    /// <summary>This instance's pid.</summary>
    internal int OwnPid { get; init; } = Environment.ProcessId;

    /// <summary>
    /// Collects every other instance in the folder whose process is no longer running (a crash, reboot
    /// or update) and resolves it against the pre-crash ledger; this instance's own marker is skipped.
    /// </summary>
    /// <remarks>The first call per instance becomes its <see cref="StartupSnapshot"/>.</remarks>
    public SessionSnapshot TakeSnapshot()
    {
        var now = _time.GetUtcNow();
        IReadOnlyList<CrashRecordFile>? crashes = null;
        var abandoned = new List<AbandonedSession>();
        foreach (var path in DiagnosticsJson.JsonFilesIn(SessionsFolder))
        {
            // Ordinal path equality, so this only skips the own marker when the folder enumeration
            // yields the same spelling WriteOwn combined.
            if (string.Equals(path, _ownMarkerPath, StringComparison.Ordinal))
                continue;
            var marker = TryReadMarker(path, out var unreadable);
            if (marker is null)
            {
                // A file that can't be opened is left alone; one that reads but is no valid marker is
                // expunged unless its name belongs to a running process still writing it.
                if (!unreadable && !IsNamedForRunningProcess(path))
                    DiagnosticsJson.TryDelete(path);
                continue;
            }
            // Dead process: expunged once past retention unless a crash record within retention matches
            // it; otherwise abandoned for the wind-up surface if it came from this build.
            if (!IsStillRunning(marker))
            {
                // Elapsed time is measured from the marker's own StartUtc, not its file time; a
                // marker from a different build inside retention is neither deleted nor offered.
                if (now - marker.StartUtc > Retention
                    && !CrashedWithinRetention(marker, crashes ??= CrashRecorder.ReadAll(_crashesDir), now))
                    DiagnosticsJson.TryDelete(path);
                else if (string.Equals(marker.Build, _build, StringComparison.Ordinal))
                    abandoned.Add(new AbandonedSession(path, marker.Pid, marker.StartUtc,
                        marker.ProcessStart, marker.AppVersion));
            }
        }
        // Claimed markers past retention, or no longer valid, are dropped.
        ExpireClaimed(now);
        // CrashesSince relies on this order: abandoned[0] must be the earliest session.
        abandoned.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        var snapshot = new SessionSnapshot(now, abandoned,
            abandoned.Count == 0 ? Array.Empty<CrashRecordFile>() : CrashesSince(abandoned, crashes ??= CrashRecorder.ReadAll(_crashesDir), now));
        // Only the first snapshot sticks; later calls return fresh scans without replacing it.
        StartupSnapshot ??= snapshot;
        return snapshot;
    }

    /// <summary>
    /// Creates this instance's marker; false, silently, where it can't be taken
    /// (<c>Interface/Supervision.md</c>) — which disables supervision for the process without
    /// affecting anything else.
    /// </summary>
    public bool WriteOwn()
    {
        try
        {
            // Without both a start time and a name the marker could never match IsRunning later,
            // so none is written.
            if (SafeProbe(OwnPid) is not { StartUtc: { } start, Name: { } name })
                return false;
            var marker = new SessionMarker
            {
                Pid = OwnPid,
                StartUtc = _time.GetUtcNow(),
                ProcessStart = start,
                ProcessName = name,
                AppVersion = _appVersion,
                Build = _build,
            };
            Directory.CreateDirectory(SessionsFolder);
            // The name is pid plus process start in UTC to the millisecond, for example
            // "4120-20240101T080000123Z.json"; IsNamedForRunningProcess parses this same format
            // back.
            var fileName = OwnPid.ToString(CultureInfo.InvariantCulture) + '-'
                + start.UtcDateTime.ToString(FileNameTimeFormat, CultureInfo.InvariantCulture) + ".json";
            var path = Path.Combine(SessionsFolder, fileName);
            // The file name is built from this process's pid and start time, so a leftover file at this
            // path can only be this process's own; replacing it is then unambiguous.
            DiagnosticsJson.TryDelete(path);
            // The path is recorded only after a successful write, so DeleteOwn never removes a
            // file this instance didn't create.
            DiagnosticsJson.WriteNew(path, JsonSerializer.SerializeToUtf8Bytes(marker, DiagnosticsJson.Options));
            _ownMarkerPath = path;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the snapshot's markers into the claimed folder under the claim lock, so each abandoned
    /// session is offered by one instance only (<c>Interface/Supervision.md</c>).
    /// </summary>
    /// <returns>The markers won; the rest were already settled or won by another instance.</returns>
    public IReadOnlyList<AbandonedSession> MarkOffered(SessionSnapshot snapshot)
    {
        var won = new List<AbandonedSession>();
        try
        {
            if (snapshot.Abandoned.Count == 0)
                return won;  // no claimed subfolder materialized for an empty ack
            Directory.CreateDirectory(ClaimedFolder);
            // Every move below happens while the lock is held; disposing the stream at the end of
            // the try block releases it.
            using var lockStream = AcquireClaimLock();
            foreach (var session in snapshot.Abandoned)
            {
                try
                {
                    // The move fails if the source is gone or the target already exists, so a
                    // marker moved earlier cannot be counted twice.
                    File.Move(session.MarkerPath, Path.Combine(ClaimedFolder, Path.GetFileName(session.MarkerPath)));
                    won.Add(session);
                }
                catch
                {
                    // Another instance won that move, or the file is already gone.
                }
            }
        }
        catch
        {
        }
        return won;
    }

    /// <summary>
    /// Takes the cross-instance exclusion lock the claimed folder serializes its check-then-act
    /// transitions on, waiting out a momentary holder.
    /// </summary>
    private FileStream AcquireClaimLock()
    {
        // FileShare.None makes the open itself the exclusion: a second instance's open fails with
        // IOException until the holder's stream is disposed.
        var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        var lockPath = Path.Combine(ClaimedFolder, ClaimLockFileName);
        // The wait is measured on the monotonic tick count, so a wall-clock change can't stretch
        // or cut it; 2 s of 10 ms retries is about 200 attempts.
        var deadline = Environment.TickCount64 + (long)ClaimLockWait.TotalMilliseconds;
        while (true)
        {
            try
            {
                return new FileStream(lockPath, options);
            }
            catch (IOException) when (Environment.TickCount64 < deadline)
            {
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>Deletes this instance's marker, for orderly shutdown.</summary>
    public void DeleteOwn()
    {
        if (_ownMarkerPath is { } path)
            DiagnosticsJson.TryDelete(path);
    }

    /// <summary>
    /// Deregisters an orderly exit. A crashing exit keeps its marker, so a later snapshot finds the
    /// session abandoned.
    /// </summary>
    public void OnProcessExit(bool crashed)
    {
        if (!crashed)
            DeleteOwn();
    }

    private bool IsStillRunning(SessionMarker marker)
        => IsRunning(marker.Pid, marker.ProcessStart, marker.ProcessName);

    /// <summary>
    /// Running iff the probe reports both a start time and a name, the start time matches within the
    /// tolerance, and the name (where one was recorded) agrees. Unreadable or gone means not running.
    /// </summary>
    private bool IsRunning(int pid, DateTimeOffset processStart, string? processName)
    {
        var probed = SafeProbe(pid);
        return probed is { StartUtc: { } start, Name: { } name }
            && (start - processStart).Duration() <= StartTimeTolerance
            && (processName is null || string.Equals(name, processName, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsNamedForRunningProcess(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var separator = stem.IndexOf('-');
        // NumberStyles.None rejects signs and whitespace, so only a plain digit run before the
        // first hyphen counts as a pid.
        return separator > 0
            && int.TryParse(stem.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
            && DateTime.TryParseExact(stem[(separator + 1)..], FileNameTimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var fileTime)
            && IsRunning(pid, new DateTimeOffset(fileTime, TimeSpan.Zero), null);
    }

    private static readonly ProcessIdentity Unreadable = new(null, null);

    private ProcessIdentity SafeProbe(int pid)
    {
        // Any probe exception reads as unknown, which IsRunning treats as not running.
        try { return _probe(pid) ?? Unreadable; }
        catch { return Unreadable; }  // a buggy probe reads as unknown, i.e. treated as not running
    }

    /// <summary>
    /// Whether some pre-crash record matching this dead session survives the retention window, in
    /// which case its marker is kept.
    /// </summary>
    private static bool CrashedWithinRetention(SessionMarker marker,
        IReadOnlyList<CrashRecordFile> crashes, DateTimeOffset now)
        => crashes.Any(c => string.Equals(c.Record.Build, marker.Build, StringComparison.Ordinal)
            && c.Record.Utc >= marker.StartUtc - StartTimeTolerance
            && now - c.Record.Utc <= Retention);

    /// <summary>
    /// The pre-crash records that could explain the abandoned ones, scoped by this build's own name
    /// (the running build is, in practice, where the prompt appears).
    /// </summary>
    private IReadOnlyList<CrashRecordFile> CrashesSince(List<AbandonedSession> abandoned,
        IReadOnlyList<CrashRecordFile> crashes, DateTimeOffset now)
    {
        // abandoned[0] is the earliest session (sorted by StartUtc), backdated by the tolerance.
        var from = abandoned[0].StartUtc - StartTimeTolerance;
        return crashes
            .Where(c => string.Equals(c.Record.Build, _build, StringComparison.Ordinal)
                && c.Record.Utc >= from
                && now - c.Record.Utc <= Retention)
            .ToList();
    }

    /// <summary>Deletes claimed markers that are past retention or readable but invalid.</summary>
    private void ExpireClaimed(DateTimeOffset now)
    {
        foreach (var path in DiagnosticsJson.JsonFilesIn(ClaimedFolder))
        {
            var marker = TryReadMarker(path, out var unreadable);
            // Unreadable claimed files are kept; invalid ones are deleted at any age; valid ones
            // only once past retention.
            if (marker is null ? !unreadable : now - marker.StartUtc > Retention)
                DiagnosticsJson.TryDelete(path);
        }
    }

    /// <summary>
    /// Another instance's marker, or null. <paramref name="unreadable"/> reports an I/O or access
    /// failure, which callers leave alone; a file that reads but is too large or no valid marker
    /// returns null with <paramref name="unreadable"/> false.
    /// </summary>
    private static SessionMarker? TryReadMarker(string path, out bool unreadable)
    {
        unreadable = false;
        try
        {
            // Size is checked before reading so an oversized file is never loaded; at exactly 64
            // KiB it is still read.
            if (new FileInfo(path).Length > MaxMarkerFileBytes)
                return null;
            var marker = JsonSerializer.Deserialize<SessionMarker>(File.ReadAllBytes(path), DiagnosticsJson.Options);
            // A zero or negative pid or an empty build makes the file invalid, the same as
            // malformed JSON.
            return marker is { Pid: > 0, Build.Length: > 0 } ? marker : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reported separately so callers leave a locked or access-denied file alone instead of
            // deleting it.
            unreadable = true;
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <param name="AppVersion">The writer's version, a diagnostics label.</param>
    /// <param name="Build">The writer's build name: abandoned sessions are offered only to the same
    /// build.</param>
    private sealed record SessionMarker
    {
        /// <summary>
        /// Defaults to 1 when absent from the JSON; nothing here checks it.
        /// </summary>
        public int Schema { get; init; } = 1;
        public required int Pid { get; init; }
        public required DateTimeOffset StartUtc { get; init; }
        public required DateTimeOffset ProcessStart { get; init; }
        public required string ProcessName { get; init; }
        public required string AppVersion { get; init; }
        public required string Build { get; init; }
    }
}
