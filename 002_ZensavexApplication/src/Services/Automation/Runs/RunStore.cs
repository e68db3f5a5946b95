using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Persistence for the runs folder: one folder per run under <c>active</c>, an archived run's
/// folder under <c>done/&lt;yyyy-MM&gt;</c>, an index of archived runs and their correlation keys,
/// reservations of run ids, and the event inbox.
/// </summary>
/// <remarks>
/// The archived runs index is a cache: a hit is checked against the disk, and a run it lacks is
/// still found by walking the month folders.
/// </remarks>
public sealed partial class RunStore : IRunStore
{
    internal const string ActiveFolderName = "active";
    internal const string DoneFolderName = "done";
    internal const string RunFileName = "run.json";
    internal const string JournalFileName = "journal.jsonl";
    internal const string RotatedJournalFileName = "journal.1.jsonl";
    internal const string WorkflowFileName = "workflow.yaml";
    internal const string ExecFolderName = "exec";
    internal const string ArtifactsFolderName = "artifacts";
    internal const string ArchiveIndexFileName = "index.json";
    internal const string ReservationFileName = "reservation.json";
    private const long MaxReservationBytes = 64 * 1024;

    internal const string CorruptSuffix = ".corrupt-";
    /// <summary>
    /// No byte order mark is written, and invalid input throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Also the size at which a journal is rotated.
    /// </summary>
    internal const long MaxWorkflowBytes = 8L * 1024 * 1024;
    private const long MaxIndexBytes = 64L * 1024 * 1024;
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger<RunStore> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Ids handed out by NewRunId that have no folder yet; without this set two calls in the same
    /// tick could get the same id.
    /// </summary>
    private readonly HashSet<string> _issued = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile because lookups outside the gate, such as ReadAsync, read the cache while writes
    /// under the gate replace it.
    /// </summary>
    private volatile IndexCache? _cache;

    public RunStore(IAutomationPaths paths, IFolderFileSystem fileSystem, TimeProvider time,
        ILogger<RunStore> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        RunsRoot = paths.RunsRoot;
        InboxRoot = paths.InboxRoot;
    }

    internal string RunsRoot { get; }
    internal string InboxRoot { get; }
    private string ActiveRoot => Path.Combine(RunsRoot, ActiveFolderName);
    private string DoneRoot => Path.Combine(RunsRoot, DoneFolderName);
    private string ArchiveIndexPath => Path.Combine(DoneRoot, ArchiveIndexFileName);

    /// <summary>
    /// A fresh run id: one that names no active folder, no archived run and no id already
    /// handed out this session.
    /// </summary>
    public string NewRunId()
    {
        lock (_gate)
        {
            const int MaxAttempts = 64;
            for (var attempt = 0; attempt <= MaxAttempts; attempt++)
            {
                var id = RunIds.New(_time.GetUtcNow());
                // The id is checked under the gate and recorded in _issued before return, so two
                // calls in this session never get the same id even before either has a folder.
                if (IsFree(id))
                {
                    _issued.Add(id);
                    return id;
                }
            }
            throw new InvalidOperationException("No free run id could be found.");
        }
    }

    /// <summary>
    /// Persist an ownership claim: a fresh run id whose active folder holds this reservation.
    /// <c>Save</c> checks the claim before the first run file is written into that folder.
    /// </summary>
    public string ReserveRunId(RunReservation reservation)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        // Serialized outside the gate; only the id search and folder creation need it.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new ReservationFile(1, reservation), RunJson.File);

        lock (_gate)
        {
            const int MaxAttempts = 64;
            for (var attempt = 0; attempt <= MaxAttempts; attempt++)
            {
                var id = RunIds.New(_time.GetUtcNow());
                if (!IsFree(id))
                {
                    continue;
                }

                var folder = ActivePath(id);
                // Creating the folder is what claims the id: IsFree and the other lookups see the
                // active folder from now on.
                RunFiles.CreatePrivateDirectory(folder);
                // WriteNew fails rather than replacing an existing reservation, so a claim that is
                // already there is never overwritten.
                DurableFile.WriteNew(Path.Combine(folder, ReservationFileName), bytes, DurableFilePermissions.Private);
                return id;
            }
            throw new InvalidOperationException("No free run id could be found.");
        }
    }

    /// <summary>
    /// Give the id back after a refused admission: the folder is removed while it still holds
    /// only this caller's claim. A folder that has become a run, or holds another claim or
    /// other files, is left alone.
    /// </summary>
    public bool ReleaseReservation(string runId, RunReservation expected)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        ArgumentNullException.ThrowIfNull(expected);

        lock (_gate)
        {
            var folder = ActivePath(runId);
            if (!Directory.Exists(folder))
            {
                // Nothing left to take back.
                return true;
            }

            if (File.Exists(Path.Combine(folder, RunFileName)))
            {
                // The folder became a run.
                return false;
            }

            // Anything other than a readable reservation equal to the caller's, including an
            // unreadable file or no file, keeps the folder.
            if (ReadReservationFile(folder).Reservation?.IsSameAs(expected) != true)
            {
                // Not this caller's claim, or one that cannot be read.
                return false;
            }

            try
            {
                // Only the reservation, a pinned workflow and temporary files may be removed.
                var movable = Directory.EnumerateFileSystemEntries(folder)
                    .Select(Path.GetFileName).ToArray();
                // Any subfolder, including one whose name ends in .tmp, or any other file means
                // work has started in the folder, so it is kept.
                if (movable.Any(name => name != ReservationFileName && name != WorkflowFileName
                    && (!name!.EndsWith(".tmp", StringComparison.Ordinal)
                        || Directory.Exists(Path.Combine(folder, name)))))
                {
                    return false;
                }

                // Removing the whole folder frees the id for IsFree again, since the active folder
                // no longer exists.
                Directory.Delete(folder, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "The reservation of run id {RunId} could not be released", runId);
                return false;
            }
        }
    }

    /// <summary>The identity holding <paramref name="runId"/>, when a reservation does.</summary>
    public RunReservation? ReadReservation(string runId)
    {
        if (!RunIds.IsValidRunId(runId))
        {
            return null;
        }

        var folder = ExistingFolder(runId);
        return folder is null ? null : ReadReservationFile(folder).Reservation;
    }

    /// <summary>Every name someone holds but no run backs yet: the folder and who holds it.</summary>
    public IReadOnlyList<(string path, RunReservation reservation)> ListReservations()
    {
        var results = new List<(string RunId, RunReservation Reservation)>();
        foreach (var (runId, folder) in RunFolders(ActiveRoot))
        {
            if (File.Exists(Path.Combine(folder, RunFileName)))
            {
                continue;
            }

            var reservation = ReadReservationFile(folder).Reservation;
            if (reservation is not null)
            {
                results.Add((runId, reservation));
            }
        }

        return results;
    }

    public Task<RunLocation> LocateAsync(string runId, CancellationToken ct)
    {
        // Callers pass ids they generated themselves, so an invalid one is a fault.
        RunIds.EnsureRunId(runId, nameof(runId));
        return Task.Run(() =>
        {
            // A run can move between the probes; a missing run file is probed once more.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                var active = ActivePath(runId);
                var archived = Directory.Exists(active) ? null : FindArchivedFolder(runId);
                if (!Directory.Exists(active) && archived is null)
                {
                    return new RunLocation(RunLocationState.None, null);
                }

                var folder = archived ?? active;
                var (state, run) = ReadRunFile(Path.Combine(folder, RunFileName), runId);
                switch (state)
                {
                    // A missing run file in an existing active folder is a real state, not a move,
                    // so it is settled here without a retry.
                    case RunFileState.Missing when archived is null && Directory.Exists(folder):
                        // An active folder without a run file: a reservation, a run file set
                        // aside as damaged, or nothing at all.
                        var (reserved, reservationUnreadable) = ReadReservationFile(folder);
                        if (reservationUnreadable)
                        {
                            return new RunLocation(RunLocationState.Unreadable, null);
                        }

                        if (reserved is not null)
                        {
                            return new RunLocation(RunLocationState.Reserved, null, reserved);
                        }

                        // A run file set aside as corrupt leaves run.json.corrupt-<ticks> behind;
                        // that marks the run unreadable rather than absent.
                        return SafeAny(folder, $"{RunFileName}{CorruptSuffix}*")
                            ? new RunLocation(RunLocationState.Unreadable, null)
                            : new RunLocation(RunLocationState.None, null);
                    // A missing file in an archived folder, or an active folder that vanished,
                    // means the run moved between probes.
                    case RunFileState.Missing:
                        continue;
                    case RunFileState.Ok when run is not null:
                        // An active or archived run can still carry the reservation that admitted
                        // it; it is returned alongside the run.
                        var held = ReadReservationFile(folder).Reservation;
                        return new RunLocation(archived is null ? RunLocationState.Active : RunLocationState.Archived, run, held);
                    default:
                        // The folder exists but its run file cannot be read now.
                        return new RunLocation(RunLocationState.Unreadable, null);
                }
            }
            return new RunLocation(RunLocationState.Unreadable, null);
        }, ct);
    }

    /// <summary>Every active run folder with a run.json this build can read. Damaged run files are set aside; newer or oversized ones are left as they are.</summary>
    public Task<IReadOnlyList<AutomationRun>> LoadActiveAsync(CancellationToken ct) =>
        Task.Run(() =>
        {
            var runs = new List<AutomationRun>();
            foreach (var (runId, folder) in RunFolders(ActiveRoot))
            {
                ct.ThrowIfCancellationRequested();
                var file = Path.Combine(folder, RunFileName);
                var (state, run) = ReadRunFile(file, runId);
                switch (state)
                {
                    case RunFileState.Ok when run is not null:
                        runs.Add(run);
                        break;
                    case RunFileState.NewerSchema:
                        _logger.LogWarning("Run {RunId} was written by a newer Zensavex; it is left as it is", runId);
                        break;
                    case RunFileState.Corrupt:
                        Quarantine(file, runId);
                        break;
                    case RunFileState.TooLarge:
                        _logger.LogWarning("The run file of {RunId} is larger than Zensavex reads; it is left as it is", runId);
                        break;
                }
            }

            // Folders are already listed in id order; the sort keeps the result ordinal-sorted by
            // id.
            runs.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return (IReadOnlyList<AutomationRun>)runs;
        }, ct);

    /// <summary>Archived runs newest first, at most <paramref name="limit"/>, walking months back. Unreadable ones are skipped.</summary>
    public Task<IReadOnlyList<AutomationRun>> LoadArchivedAsync(int limit, CancellationToken ct) =>
        Task.Run(() =>
        {
            ArgumentOutOfRangeException.ThrowIfNegative(limit);
            var runs = new List<AutomationRun>();
            // A zero limit returns at once without listing any folder; a negative one throws.
            if (limit == 0)
            {
                return (IReadOnlyList<AutomationRun>)runs;
            }

            foreach (var month in Months())
            {
                var inMonth = new List<AutomationRun>();
                foreach (var (runId, folder) in RunFolders(Path.Combine(DoneRoot, month)))
                {
                    ct.ThrowIfCancellationRequested();
                    var (state, run) = ReadRunFile(Path.Combine(folder, RunFileName), runId);
                    if (state == RunFileState.Ok && run is not null)
                    {
                        inMonth.Add(run);
                    }
                }

                // Latest update first; the id only breaks ties.
                runs.AddRange(inMonth.OrderByDescending(r => r.UpdatedAt).ThenBy(r => r.Id, StringComparer.Ordinal).Take(limit - runs.Count));
                if (runs.Count >= limit)
                {
                    break;
                }
            }

            return (IReadOnlyList<AutomationRun>)runs;
        }, ct);

    /// <summary>What is on disk for this run now, or null when nothing readable is.</summary>
    public Task<AutomationRun?> ReadAsync(string runId, CancellationToken ct)
    {
        if (!RunIds.IsValidRunId(runId))
        {
            return Task.FromResult<AutomationRun?>(null);
        }

        return Task.Run(() =>
        {
            // The folder can move between the existence check and the read; a missing run file
            // is looked up once more.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var folder = ExistingFolder(runId);
                if (folder is null)
                {
                    return null;
                }
                var (state, run) = ReadRunFile(Path.Combine(folder, RunFileName), runId);
                if (state != RunFileState.Missing)
                {
                    // Corrupt, too large, newer or locked files all read as null here; nothing is
                    // set aside by this method.
                    return state == RunFileState.Ok ? run : null;
                }
            }
            return null;
        }, ct);
    }

    /// <summary>Atomically replaces the run file, in the active folder or where the run is archived.</summary>
    public void Save(AutomationRun run)
    {
        const long MaxRunFileBytes = 32L * 1024 * 1024;

        ArgumentNullException.ThrowIfNull(run);
        RunIds.EnsureRunId(run.Id, nameof(run));
        // A run file is written only in the schema this build reads, so a run loaded from a newer
        // file cannot be saved back over it.
        if (run.Schema != AutomationRun.SchemaFor(run.External))
        {
            throw new ArgumentException("This build writes run files of its own schema only (2 exactly for an external run).", nameof(run));
        }

        // No unloadable file is ever written.
        if (RunDocuments.Problem(run) is { } problem)
        {
            throw new ArgumentException($"The run is incomplete ({problem}).", nameof(run));
        }

        var bytes = RunDocuments.Serialize(run);
        // The same 32 MiB limit is used by ReadRunFile, so a run that saves can always be read
        // back.
        if (bytes.Length > MaxRunFileBytes)
        {
            throw new ArgumentException(
                $"The run is too large to store ({bytes.Length} bytes; a run file holds at most {MaxRunFileBytes}).",
                nameof(run));
        }

        lock (_gate)
        {
            // A run with an active folder is saved there; otherwise an archived copy is updated in
            // place, and a run found nowhere gets a new active folder.
            var destination = Directory.Exists(ActivePath(run.Id)) ? null : FindArchivedFolder(run.Id);
            var folder = destination ?? ActivePath(run.Id);
            var runFile = Path.Combine(folder, RunFileName);
            // The first write into an active folder must match the reservation holding its id.
            if (destination is null && !File.Exists(runFile))
            {
                var (held, unreadable) = ReadReservationFile(folder);
                if (unreadable || held is not null && !held.Matches(run.External))
                {
                    throw new ArgumentException("This run id is reserved for another delivery.", nameof(run));
                }
            }

            RunFiles.CreatePrivateDirectory(folder);
            DurableFile.Write(runFile, bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);
            // The folder now answers for the id on its own.
            _issued.Remove(run.Id);
            if (destination is not null)
            {
                // destination is done/<month>/<runId>, so the parent folder's name is the month to
                // index under.
                var tail = Path.GetFileName(Path.GetDirectoryName(destination)!);
                // When the index cannot be updated it is dropped; lookups then walk the months.
                if (!IndexArchived(run.Id, tail, run.CorrelationKeys))
                {
                    DropIndex();
                }
            }
        }
    }

    /// <summary>Adds to the journal, keeping the previous one as journal.1.jsonl when this run's journal passes 8 MiB. Failures logged, not thrown.</summary>
    public void AppendJournal(string runId, RunJournalEntry entry)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        ArgumentNullException.ThrowIfNull(entry);

        var line = JsonSerializer.SerializeToUtf8Bytes(entry, RunJson.Lines);
        lock (_gate)
        {
            try
            {
                // The journal follows the run: it goes into the archived folder when the run is
                // archived, otherwise into the active folder.
                var folder = FolderOf(runId);
                RunFiles.CreatePrivateDirectory(folder);
                var file = Path.Combine(folder, JournalFileName);

                var info = new FileInfo(file);
                // The rotation threshold reuses MaxWorkflowBytes (8 MiB). Rotation happens before
                // the append so the live journal never crosses it, and overwriting journal.1.jsonl
                // keeps at most two generations.
                if (info.Exists && info.Length + line.Length + 1 > MaxWorkflowBytes)
                {
                    File.Move(file, Path.Combine(folder, RotatedJournalFileName), overwrite: true);
                }

                // Each entry is one line of JSON followed by a newline, written in a single
                // append.
                var record = new byte[line.Length + 1];
                line.CopyTo(record, 0);
                record[^1] = NewLine[0];
                RunFiles.AppendPrivate(file, record);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not add to the journal of run {RunId}", runId);
            }
        }
    }

    /// <summary>Writes this run's pinned copy of its workflow.</summary>
    public void PinWorkflow(string runId, string workflowText)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        ArgumentNullException.ThrowIfNull(workflowText);

        // Strict UTF-8 throws on unpaired surrogates instead of writing replacement characters, so
        // the pin round-trips exactly through ReadPinnedWorkflowAsync.
        var bytes = StrictUtf8.GetBytes(workflowText);
        lock (_gate)
        {
            var folder = FolderOf(runId);
            RunFiles.CreatePrivateDirectory(folder);
            // The pin lives inside the run folder so it moves with the run.
            DurableFile.Write(Path.Combine(folder, WorkflowFileName), bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);
        }
    }

    /// <summary>The pinned workflow text, or null when there is none or it cannot be read.</summary>
    public Task<string?> ReadPinnedWorkflowAsync(string runId, CancellationToken ct)
    {
        if (!RunIds.IsValidRunId(runId))
        {
            return Task.FromResult<string?>(null);
        }

        return Task.Run(() =>
        {
            var folder = ExistingFolder(runId);
            if (folder is null)
            {
                return null;
            }
            try
            {
                var bytes = RunFiles.ReadAllBytes(Path.Combine(folder, WorkflowFileName), MaxWorkflowBytes);
                // Invalid UTF-8 on disk throws DecoderFallbackException, which the caller below
                // turns into null.
                return bytes is null ? null : StrictUtf8.GetString(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                return null;
            }
        }, ct);
    }

    /// <summary>Moves a finished run's folder into done/&lt;yyyy-MM&gt; and indexes its correlation keys. False when
    /// its active folder is gone or could not be moved.</summary>
    public bool Archive(string runId)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        lock (_gate)
        {
            var source = ActivePath(runId);
            if (!Directory.Exists(source))
            {
                return false;
            }

            var keys = ReadRunFile(Path.Combine(source, RunFileName), runId).Run?.CorrelationKeys ?? [];
            var month = _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            var destination = Path.Combine(DoneRoot, month, runId);
            try
            {
                RunFiles.CreatePrivateDirectory(Path.Combine(DoneRoot, month));
                Directory.Move(source, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not archive run {RunId}; it stays active", runId);
                return false;
            }

            if (!IndexArchived(runId, month, keys))
            {
                DropIndex();
            }
            return true;
        }
    }

    /// <summary>Puts an archived run back in the active folder so it can be retried. False when there is nothing to move.</summary>
    public bool Reactivate(string runId)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        lock (_gate)
        {
            var destination = ActivePath(runId);
            // Nothing to move when the run is already active or not archived at all.
            if (Directory.Exists(destination) || FindArchivedFolder(runId) is not { } source)
            {
                return false;
            }

            try
            {
                // The active root may not exist yet; Directory.Move needs the parent of the
                // destination.
                RunFiles.CreatePrivateDirectory(ActiveRoot);
                Directory.Move(source, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not reactivate run {RunId}; it stays archived", runId);
                return false;
            }

            // The run is unindexed only after a successful move; if the index write fails, the
            // stale entry names no folder and lookups ignore it.
            UnindexArchived(runId);
            return true;
        }
    }

    /// <summary>The archived run indexed under this correlation key if its folder is still on disk, else null.</summary>
    public string? FindArchived(string correlationKey)
    {
        ArgumentNullException.ThrowIfNull(correlationKey);
        lock (_gate)
        {
            var index = Index();
            // A key whose run folder is gone, for instance after reactivation, gives null rather
            // than a run id.
            return index.Keys.TryGetValue(correlationKey, out var runId) && FindArchivedFolder(runId, index) is not null
                ? runId
                : null;
        }
    }

    /// <summary>Every archived run indexed under a correlation key with this prefix and suffix, in id order.</summary>
    public IReadOnlyList<string> FindAllArchived(string prefix, string suffix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(suffix);
        lock (_gate)
        {
            var index = Index();
            return index.Keys
                .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && kv.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value)
                .Distinct(StringComparer.Ordinal)
                // A stale entry names no folder; only runs on disk are found.
                .Where(runId => FindArchivedFolder(runId, index) is not null)
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>The run's own folder: in active, or in its month's done folder when archived.</summary>
    public string RunFolder(string runId)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        return FolderOf(runId);
    }

    /// <summary>The folder of one execution.</summary>
    public string ExecFolder(StepKey key)
    {
        RunIds.EnsureExecId(key.ExecId, nameof(key));
        return Path.Combine(RunFolder(key.RunId), ExecFolderName, key.ExecId);
    }

    /// <summary>Creates the execution folder before anything runs in it.</summary>
    public string EnsureExecFolder(StepKey key)
    {
        RunIds.EnsureExecId(key.ExecId, nameof(key));
        RunIds.EnsureRunId(key.RunId, nameof(key));

        lock (_gate)
        {
            var folder = Path.Combine(FolderOf(key.RunId), ExecFolderName, key.ExecId);
            RunFiles.CreatePrivateDirectory(folder);
            return folder;
        }
    }

    /// <summary>Active run folders the engine cannot read, for the start-up report. Nothing is moved.</summary>
    public IReadOnlyList<UnreadableRun> ListUnreadable()
    {
        var results = new List<UnreadableRun>();
        foreach (var (runId, folder) in RunFolders(ActiveRoot))
        {
            var file = Path.Combine(folder, RunFileName);
            if (!File.Exists(file))
            {
                // A reservation without a run yet is not a damaged run.
                if (File.Exists(Path.Combine(folder, ReservationFileName)))
                {
                    continue;
                }

                var quarantined = SafeAny(folder, $"{RunFileName}{CorruptSuffix}*");
                results.Add(new UnreadableRun(runId, folder,
                    quarantined ? "Its run file could not be read and was set aside." : "Its run file is missing.",
                    NewerSchema: false));
                continue;
            }

            // Ok and Unavailable are not listed: a locked file may read later and is not reported
            // as damaged.
            switch (ReadRunFile(file, runId).State)
            {
                case RunFileState.Corrupt:
                    results.Add(new UnreadableRun(runId, folder, "Its run file could not be read.", false));
                    break;
                case RunFileState.NewerSchema:
                    results.Add(new UnreadableRun(runId, folder, "A newer version of Zensavex wrote this run.", true));
                    break;
                case RunFileState.TooLarge:
                    results.Add(new UnreadableRun(runId, folder,
                        "Its run file is larger than Zensavex reads.", false));
                    break;
            }
        }

        return results;
    }

    /// <summary>The unconsumed events in inbox order.</summary>
    public IReadOnlyList<SpooledEvent> ReadInbox() => AutomationInbox.Read(InboxRoot);

    /// <summary>Removes an event the caller has handled.</summary>
    public void RemoveSpooled(SpooledEvent spooled)
    {
        ArgumentNullException.ThrowIfNull(spooled);
        // The full path resolves any relative or .. segments before it is compared with the inbox
        // folder.
        var full = Path.GetFullPath(spooled.Path);

        // Only files of this inbox: a caller-built record must not delete a file elsewhere.
        if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(InboxRoot), PathComparison)
            || !full.EndsWith(".event.json", StringComparison.Ordinal))
        {
            throw new ArgumentException("Not a file of the event inbox.", nameof(spooled));
        }

        AutomationInbox.Remove(spooled);
    }

    // -- run folders and queries --------------------------------------------

    /// <summary>Free when no active folder, archived run or id issued this session has it.</summary>
    private bool IsFree(string id) => !_issued.Contains(id) && !Directory.Exists(ActivePath(id)) && FindArchivedFolder(id) is null;

    /// <summary>
    /// Reads a claim, reporting how it read. <c>Unreadable</c> means the folder holds a
    /// reservation file that cannot be read or names an incomplete identity.
    /// </summary>
    private (RunReservation? Reservation, bool Unreadable) ReadReservationFile(string folder)
    {
        try
        {
            // A null result means there is no reservation file; that is neither a claim nor
            // unreadable.
            var bytes = RunFiles.ReadAllBytes(Path.Combine(folder, ReservationFileName), MaxReservationBytes);
            if (bytes is not null)
            {
                var file = JsonSerializer.Deserialize<ReservationFile>(bytes, RunJson.File);
                // Every identity field must be non-empty; a file missing any of them counts as
                // unreadable, so Save refuses the id and ReleaseReservation keeps it.
                if (file is { Schema: 1 } reservation
                    && !string.IsNullOrEmpty(reservation.Reservation?.Issuer)
                    && !string.IsNullOrEmpty(reservation.Reservation.AccountId)
                    && !string.IsNullOrEmpty(reservation.Reservation.DeliveryId)
                    && !string.IsNullOrEmpty(reservation.Reservation.TriggerId)
                    && !string.IsNullOrEmpty(reservation.Reservation.WorkflowId)
                    && !string.IsNullOrEmpty(reservation.Reservation.NodeId))
                {
                    return (reservation.Reservation, false);
                }

                return (null, true); // unreadable or an incomplete identity
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException
            or InvalidOperationException or ArgumentException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return (null, true);
        }

        return (null, false);
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private string ActivePath(string runId) => Path.Combine(ActiveRoot, runId);
    private string FolderOf(string runId) => ExistingFolder(runId) ?? ActivePath(runId);

    /// <summary>The run folder where it currently is: active, or archived under a month.</summary>
    private string? ExistingFolder(string runId)
    {
        var active = ActivePath(runId);
        return Directory.Exists(active) ? active : FindArchivedFolder(runId);
    }

    private string? FindArchivedFolder(string runId, ArchiveIndex? index = null)
    {
        // Index first, but the index is a cache: its answer is checked on disk.
        index ??= TryIndexWithoutRebuild();
        if (index is not null && index.Runs.TryGetValue(runId, out var indexedMonth))
        {
            var candidate = Path.Combine(DoneRoot, indexedMonth, runId);
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        // Then the months on disk, newest first, so no rebuild is needed just to answer.
        foreach (var month in Months())
        {
            var candidate = Path.Combine(DoneRoot, month, runId);
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Month folders that exist now, newest first. Unreadable listings count as none.</summary>
    private IEnumerable<string> Months()
    {
        string[] months;
        try
        {
            if (!Directory.Exists(DoneRoot))
            {
                return [];
            }

            months = Directory.EnumerateDirectories(DoneRoot)
                .Select(Path.GetFileName)
                .OfType<string>().Where(n => MonthPattern().IsMatch(n))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        // Names match yyyy-MM, so a descending ordinal sort is a newest-first date sort: 2025-03
        // comes before 2024-12.
        Array.Sort(months, (a, b) => string.CompareOrdinal(b, a));
        return months;
    }

    /// <summary>Run-id-shaped folders under a root, in id order.</summary>
    private static IEnumerable<(string RunId, string Folder)> RunFolders(string root)
    {
        string[] folders;
        try
        {
            if (!Directory.Exists(root))
            {
                return [];
            }

            folders = Directory.EnumerateDirectories(root).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        // Folders whose names are not valid run ids are ignored, and the result is ordinal by id.
        return folders.Select(f => (Path.GetFileName(f), f)).Where(x => RunIds.IsValidRunId(x.Item1)).OrderBy(x => x.Item1, StringComparer.Ordinal).ToArray();
    }

    private static bool SafeAny(string folder, string pattern)
    {
        try
        {
            // An unreadable folder counts as having no match.
            return Directory.EnumerateFiles(folder, pattern).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // -- run file I/O ---------------------------------------------------

    private (RunFileState State, AutomationRun? Run) ReadRunFile(string file, string runId)
    {
        const long MaxRunFileBytes = 32L * 1024 * 1024;

        byte[]? bytes;
        try
        {
            bytes = RunFiles.ReadAllBytes(file, MaxRunFileBytes);
        }
        catch (InvalidDataException)
        {
            // Over the read limit.
            return (RunFileState.TooLarge, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked file is not a damaged one.
            _logger.LogWarning(ex, "Could not read the run file of {RunId}", runId);
            return (RunFileState.Unavailable, null);
        }

        if (bytes is not null)
        {
            return RunDocuments.Parse(bytes, runId);
        }
        return (RunFileState.Missing, null);
    }

    private void Quarantine(string file, string runId)
    {
        // The UTC ticks make each set-aside name distinct, so repeated quarantines of one run
        // never collide.
        var suffix = CorruptSuffix + _time.GetUtcNow().UtcTicks.ToString(CultureInfo.InvariantCulture);
        lock (_gate)
        {
            // The file may have been rewritten whole since it was read; check again under the gate.
            if (ReadRunFile(file, runId).State != RunFileState.Corrupt)
            {
                return;
            }

            if (RunFiles.MoveAside(file, suffix))
            {
                _logger.LogWarning("The run file of {RunId} could not be read; it was set aside", runId);
            }
            else
            {
                _logger.LogWarning("The run file of {RunId} could not be read, nor set aside", runId);
            }
        }
    }

    // -- archived runs index ----------------------------------------------

    /// <summary>Adds the run under its month and every key it carries to the index; true when the index was written.</summary>
    private bool IndexArchived(string runId, string month, ImmutableArray<string> keys)
    {
        var index = Index();
        var next = index with
        {
            Runs = index.Runs.SetItem(runId, month),
            Keys = index.Keys.SetItems(keys.Where(k => !string.IsNullOrEmpty(k)).Select(k => KeyValuePair.Create(k, runId))),
        };
        return WriteIndex(next);
    }

    private void UnindexArchived(string runId)
    {
        var index = Index();
        var next = index with
        {
            Runs = index.Runs.Remove(runId),
            Keys = index.Keys.RemoveRange(
                index.Keys.Where(kv => string.Equals(kv.Value, runId, StringComparison.Ordinal)).Select(kv => kv.Key)),
        };
        WriteIndex(next);
    }

    /// <summary>The stale index gone: the next lookup then walks the months on disk.</summary>
    private void DropIndex()
    {
        _cache = null;
        try
        {
            File.Delete(ArchiveIndexPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not remove the archived runs index; runs it lacks are found by their folders only");
        }
    }

    private ArchiveIndex Index()
    {
        var index = TryIndexWithoutRebuild();
        if (index is not null)
        {
            return index;
        }

        // A missing or bad index is rebuilt and written back; if the write fails, the rebuilt
        // index is still returned for this call.
        var rebuilt = Rebuild();
        WriteIndex(rebuilt);
        return rebuilt;
    }

    /// <summary>The index when it reads now; null when a rebuild has to decide.</summary>
    private ArchiveIndex? TryIndexWithoutRebuild()
    {
        var indexFile = new FileInfo(ArchiveIndexPath);
        if (!indexFile.Exists)
        {
            // With no done folder there is nothing archived; otherwise a rebuild decides.
            return !Directory.Exists(DoneRoot) ? ArchiveIndex.Empty : null;
        }

        var cached = _cache;
        // The cache is trusted only while the file's length and last write time both match what
        // was recorded when it was last read or written; any other process touching the file
        // forces a fresh read.
        if (cached is not null && cached.Length == indexFile.Length && cached.WrittenAt == indexFile.LastWriteTimeUtc)
        {
            return cached.Index;
        }

        try
        {
            var bytes = RunFiles.ReadAllBytes(ArchiveIndexPath, MaxIndexBytes);
            if (bytes is null)
            {
                return null;
            }
            var file = JsonSerializer.Deserialize<ArchiveIndexFile>(bytes, RunJson.File);
            if (file is not { Schema: 1 })
            {
                return null;
            }

            var runs = file.Runs ?? ImmutableSortedDictionary<string, string>.Empty;
            var keys = file.Keys ?? ImmutableSortedDictionary<string, string>.Empty;

            // An index with any malformed entry is treated as no index at all.
            if (!runs.All(kv => RunIds.IsValidRunId(kv.Key) && kv.Value is not null && MonthPattern().IsMatch(kv.Value))
                || !keys.All(kv => !string.IsNullOrEmpty(kv.Key) && RunIds.IsValidRunId(kv.Value)))
            {
                return null;
            }

            var index = new ArchiveIndex(
                ImmutableDictionary.CreateRange(StringComparer.Ordinal, runs),
                ImmutableDictionary.CreateRange(RunIndex.KeyComparer, keys));
            _cache = new IndexCache(index, indexFile.Length, indexFile.LastWriteTimeUtc);
            return index;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException
            or InvalidOperationException or ArgumentException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Walks every done folder. Keys of runs whose file cannot be read are left out.</summary>
    private ArchiveIndex Rebuild()
    {
        var runs = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        var keys = ImmutableDictionary.CreateBuilder<string, string>(RunIndex.KeyComparer);

        // Oldest month first, so on a key in two months the newer run wins.
        foreach (var month in Months().Reverse())
        {
            foreach (var (runId, folder) in RunFolders(Path.Combine(DoneRoot, month)))
            {
                // A run is recorded under its month even when its run file cannot be read, so
                // FindArchivedFolder still locates it; only its keys are lost.
                runs[runId] = month;
                var (state, run) = ReadRunFile(Path.Combine(folder, RunFileName), runId);
                if (state == RunFileState.Ok && run is not null)
                {
                    foreach (var key in run.CorrelationKeys.Where(k => !string.IsNullOrEmpty(k)))
                    {
                        keys[key] = runId;
                    }
                }
            }
        }

        return new ArchiveIndex(runs.ToImmutable(), keys.ToImmutable());
    }

    private bool WriteIndex(ArchiveIndex index)
    {
        // Sorted on disk so two writes of the same content are the same bytes.
        var file = new ArchiveIndexFile(1,
            ImmutableSortedDictionary.CreateRange(StringComparer.Ordinal, index.Runs),
            ImmutableSortedDictionary.CreateRange(StringComparer.Ordinal, index.Keys));
        try
        {
            RunFiles.CreatePrivateDirectory(DoneRoot);
            DurableFile.Write(ArchiveIndexPath, JsonSerializer.SerializeToUtf8Bytes(file, RunJson.File), overwrite: true, _fileSystem, DurableFilePermissions.Private);

            // After the write, so the cached length and time describe the bytes on disk.
            var info = new FileInfo(ArchiveIndexPath);
            _cache = new IndexCache(index, info.Length, info.LastWriteTimeUtc);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not write the archived runs index");
            // On a failed write the cache is cleared so a later lookup rereads or rebuilds rather
            // than trusting an index that was never stored.
            _cache = null;
            return false;
        }
    }

    // -- shared state -----------------------------------------------------

    /// <summary>Month folder names (yyyy-MM).</summary>
    [GeneratedRegex("^[0-9]{4}-[0-9]{2}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex MonthPattern();

    private sealed record ArchiveIndex(ImmutableDictionary<string, string> Runs, ImmutableDictionary<string, string> Keys)
    {
        public static ArchiveIndex Empty { get; } = new(
            ImmutableDictionary.Create<string, string>(StringComparer.Ordinal),
            ImmutableDictionary.Create<string, string>(RunIndex.KeyComparer));
    }

    private sealed record IndexCache(ArchiveIndex Index, long Length, DateTime WrittenAt);
    private sealed record ReservationFile(int Schema, RunReservation? Reservation);
    private sealed record ArchiveIndexFile(int Schema,
        ImmutableSortedDictionary<string, string> Runs, ImmutableSortedDictionary<string, string> Keys);
}
