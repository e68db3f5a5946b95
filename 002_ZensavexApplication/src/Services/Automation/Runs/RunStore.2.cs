/*
 * Keeps automation runs on disk and finds them again, whether they are still active or already
 * archived. A run is looked up in the active folder first, then through the archived index, and
 * finally by scanning the month folders from newest to oldest. Loads and reads run on the thread
 * pool through Task.Run and mostly take no lock. Writes, moves and index lookups are serialized on
 * _gate. The archived index maps run ids to month folders and correlation keys to run ids. It is
 * cached by file length and write time, rebuilt from the folders when it is missing or fails its
 * checks, and deleted when an update to it cannot be written.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Abstractions;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

// The run store. One folder per run under the runs root: "active" holds the runs still going,
// "done/YYYY-MM" the finished ones. A run folder holds a run.json summary, a journal.jsonl of its
// events, its pinned workflow.yaml and an "exec" folder per step execution.
public sealed partial class RunStore : IRunStore
{
    internal const string ActiveFolderName = "active";
    internal const string DoneFolderName = "done";
    internal const string RunFileName = "run.json";
    internal const string JournalFileName = "journal.jsonl";
    /// <summary>
    /// When a journal would grow past its limit, it is renamed to this name, replacing any earlier
    /// rotated file, so a run keeps at most two journal files.
    /// </summary>
    internal const string RotatedJournalFileName = "journal.1.jsonl";
    internal const string WorkflowFileName = "workflow.yaml";
    internal const string ExecFolderName = "exec";
    internal const string ArtifactsFolderName = "artifacts";
    internal const string ArchiveIndexFileName = "index.json";

    // Added to the name of a run file that could not be read when it is set aside, followed by the moment
    // in ticks; the run then reads as gone.
    internal const string CorruptSuffix = ".corrupt-";

    internal const long MaxWorkflowBytes = 8L << 20; // The largest workflow a host pins

    // Bigger than any index written in practice: a larger file is rebuilt from the folders rather than parsed.
    private const long MaxIndexBytes = 64L << 20;

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true); // No BOM; invalid bytes throw
    /// <summary>
    /// Every journal entry ends with this single byte, which keeps journal.jsonl one JSON document
    /// per line.
    /// </summary>
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger<RunStore> _logger;

    // The archived runs index, cached by the length and write time of its file, so that an index another
    // host writes is seen at once.
    private volatile IndexCache? _cache;
    /// <summary>
    /// Serializes writes, folder moves and index updates within this instance. It does not hold
    /// back another process working in the same folders.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Only the two roots are read from paths. The paths object itself is not kept.
    /// </summary>
    public RunStore(IAutomationPaths paths, IFolderFileSystem fileSystem, TimeProvider time, ILogger<RunStore> logger)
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

    // A run id that no run holds yet, active or archived, so that no new run is appended to an old one.
    public string NewRunId()
    {
        // Each attempt asks RunIds.New for an id from the current time. After the attempt with i =
        // 64 fails, so after 65 tries in all, it gives up with an exception.
        for (var i = 0; ; i++)
        {
            var id = RunIds.New(_time.GetUtcNow());
            // FindArchivedFolder checks the cached or stored index and then the month folders, but
            // never rebuilds the index.
            if (!Directory.Exists(ActivePath(id)) && FindArchivedFolder(id) is null)
                return id;

            if (i >= 64)
                throw new InvalidOperationException("No free run id could be found.");
        }
    }

    public Task<IReadOnlyList<AutomationRun>> LoadActiveAsync(CancellationToken ct) => Task.Run<IReadOnlyList<AutomationRun>>(() =>
    {
        var result = new List<AutomationRun>();
        // RunFolders yields only folder names that pass RunIds.IsValidRunId, so stray folders
        // under active are ignored.
        foreach (var (id, folder) in RunFolders(ActiveRoot))
        {
            ct.ThrowIfCancellationRequested();
            var file = Path.Combine(folder, RunFileName);
            var (state, run) = ReadRunFile(file, id);

            // Missing and Unavailable states match no case and are skipped. Their files are left
            // untouched so that a later load can try again.
            switch (state)
            {
                case RunFileState.Ok when run is not null:
                    result.Add(run);
                    break;
                case RunFileState.Corrupt: // Set aside, so that it no longer stands in the way of a startup
                    Quarantine(file, id);
                    break;
                case RunFileState.NewerSchema:
                    _logger.LogWarning("Run {RunId} was written by a newer Zensavex; it is left as it is", id);
                    break;
                case RunFileState.TooLarge:
                    _logger.LogWarning("The run file of {RunId} is larger than Zensavex reads; it is left as it is", id);
                    break;
            }
        }

        // The list is sorted by id with an ordinal comparison, whatever order the folders were
        // enumerated in.
        result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return (IReadOnlyList<AutomationRun>)result;
    }, ct);

    public Task<IReadOnlyList<AutomationRun>> LoadArchivedAsync(int limit, CancellationToken ct) => Task.Run<IReadOnlyList<AutomationRun>>(() =>
    {
        // A negative limit throws. A limit of zero returns an empty list without touching the
        // disk.
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        var result = new List<AutomationRun>();
        if (limit == 0)
            return result;

        // Months arrive newest first, so every run in a newer month comes before any run in an
        // older month, whatever their UpdatedAt values.
        foreach (var month in Months())
        {
            var fromMonth = new List<AutomationRun>();
            foreach (var (id, folder) in RunFolders(Path.Combine(DoneRoot, month)))
            {
                ct.ThrowIfCancellationRequested();
                if (ReadRunFile(Path.Combine(folder, RunFileName), id) is { State: RunFileState.Ok, Run: { } run })
                    fromMonth.Add(run);
            }

            // Only as many runs are taken as the limit still allows. For example, with a limit of
            // 10 and seven runs already gathered, three are taken from the next month.
            result.AddRange(fromMonth
                .OrderByDescending(r => r.UpdatedAt)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
                .Take(limit - result.Count));
            if (result.Count >= limit)
                break;
        }

        return (IReadOnlyList<AutomationRun>)result;
    }, ct);

    public Task<AutomationRun?> ReadAsync(string runId, CancellationToken ct)
    {
        // An id that fails validation returns null without touching the disk, so it cannot be used
        // to build a path.
        if (!RunIds.IsValidRunId(runId))
            return Task.FromResult<AutomationRun?>(null);

        return Task.Run<AutomationRun?>(() =>
        {
            // Twice at most: the run may move between the active and the archived folders between finding
            // its folder and reading its file
            for (var attempt = 0; attempt < 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var folder = ExistingFolder(runId);
                if (folder is null)
                    return null;

                var (state, run) = ReadRunFile(Path.Combine(folder, RunFileName), runId);
                // Only a file that vanished after its folder was found is retried. Corrupt,
                // too-large, newer-schema and unavailable files give null at once.
                if (state != RunFileState.Missing)
                    return state == RunFileState.Ok ? run : null;
            }

            return null;
        }, ct);
    }

    public void Save(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        RunIds.EnsureRunId(run.Id, nameof(run));
        // Serialization, size checks and validation all happen before the lock is taken, so a run
        // that is rejected leaves its files as they were.
        if (run.Schema != 1)
            throw new ArgumentException("This build writes run files of its own schema only.", nameof(run));
        if (RunDocuments.Problem(run) is { } problem)
            throw new ArgumentException($"The run is incomplete ({problem}).", nameof(run));

        var bytes = RunDocuments.Serialize(run);
        // The same 32 MiB cap that ReadRunFile uses when reading, so every file written here can
        // also be read back.
        if (bytes.Length > 32L << 20)
            throw new ArgumentException(
                $"The run is too large to store ({bytes.LongLength} bytes; a run file holds at most {32L << 20}).", nameof(run));

        lock (_gate)
        {
            // Rewritten in the folder the run is in: an archived run stays archived, and its index entry
            // is brought up to date
            var archived = Directory.Exists(ActivePath(run.Id)) ? null : FindArchivedFolder(run.Id);
            var folder = archived ?? ActivePath(run.Id);

            RunFiles.CreatePrivateDirectory(folder);
            DurableFile.Write(Path.Combine(folder, RunFileName), bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);

            // The month is the name of the archived folder's parent, one of the done/YYYY-MM
            // folders.
            if (archived is not null && !IndexArchived(run.Id, Path.GetFileName(Path.GetDirectoryName(archived)!)!, run.CorrelationKeys))
                // An index lacking the run's keys is dropped, to be rebuilt from the folders
                DropIndex();
        }
    }

    public void AppendJournal(string runId, RunJournalEntry entry)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        ArgumentNullException.ThrowIfNull(entry);

        // Serialized before the lock is taken, so the lock only covers the file work.
        var line = JsonSerializer.SerializeToUtf8Bytes(entry, RunJson.Lines);
        lock (_gate)
        {
            try
            {
                var folder = FolderOf(runId);
                RunFiles.CreatePrivateDirectory(folder);

                var file = Path.Combine(folder, JournalFileName);
                var info = new FileInfo(file);

                // Rotated inside the lock, so that no append lands between the size check and the move
                if (info.Exists && info.Length + line.Length + 1L > MaxWorkflowBytes)
                    File.Move(file, Path.Combine(folder, RotatedJournalFileName), overwrite: true);

                // Line and newline are put into one buffer so they reach the file in a single
                // append.
                var bytes = new byte[line.Length + 1];
                line.CopyTo(bytes, 0);
                bytes[^1] = NewLine[0];

                RunFiles.AppendPrivate(file, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not add to the journal of run {RunId}", runId);
            }
        }
    }

    public void PinWorkflow(string runId, string workflowText)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        ArgumentNullException.ThrowIfNull(workflowText);

        // StrictUtf8 throws on text it cannot encode, such as a lone surrogate, before anything is
        // written.
        var bytes = StrictUtf8.GetBytes(workflowText);
        lock (_gate)
        {
            // Next to the run it pins; the folder is made where no run file has been written yet
            var folder = FolderOf(runId);
            RunFiles.CreatePrivateDirectory(folder);

            DurableFile.Write(Path.Combine(folder, WorkflowFileName), bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);
        }
    }

    public Task<string?> ReadPinnedWorkflowAsync(string runId, CancellationToken ct)
    {
        if (!RunIds.IsValidRunId(runId))
            return Task.FromResult<string?>(null);

        return Task.Run<string?>(() =>
        {
            var folder = ExistingFolder(runId);
            if (folder is null)
                return null;

            try
            {
                // Reading is capped at MaxWorkflowBytes. A null from the read, or bytes that are
                // not valid UTF-8, give null.
                var bytes = RunFiles.ReadAllBytes(Path.Combine(folder, WorkflowFileName), MaxWorkflowBytes);
                return bytes is null ? null : StrictUtf8.GetString(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                return null;
            }
        }, ct);
    }

    public bool Reactivate(string runId)
    {
        RunIds.EnsureRunId(runId, nameof(runId));

        lock (_gate)
        {
            var active = ActivePath(runId);
            string? archived;
            // Returns false when the run is already active or cannot be found among the archived
            // runs. archived is assigned only when no active folder exists.
            if (Directory.Exists(active) || (archived = FindArchivedFolder(runId)) is null)
                return false;

            try
            {
                // The active root may not exist yet if every run has been archived.
                RunFiles.CreatePrivateDirectory(ActiveRoot);
                Directory.Move(archived, active);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not reactivate run {RunId}; it stays archived", runId);
                return false;
            }

            // Index entries are removed only after the move succeeds. A failed move leaves both
            // the folder and its index entries in place.
            UnindexArchived(runId);
            return true;
        }
    }

    public string? FindArchived(string correlationKey)
    {
        ArgumentNullException.ThrowIfNull(correlationKey);

        lock (_gate)
        {
            // Index() may rebuild the index from the folders and write it, which is why it runs
            // under the lock.
            var index = Index();
            // The key is matched with RunIndex.KeyComparer, and a run id is returned only if its
            // archived folder still exists, so a stale index entry gives null.
            return index.Keys.TryGetValue(correlationKey, out var runId) && FindArchivedFolder(runId, index) is not null
                ? runId
                : null;
        }
    }

    public IReadOnlyList<string> FindAllArchived(string prefix, string suffix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(suffix);

        lock (_gate)
        {
            var index = Index();
            // Prefix and suffix are matched ignoring case. Empty strings for both match every key.
            return index.Keys
                .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                             && kv.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value)
                .Distinct(StringComparer.Ordinal)
                .Where(runId => FindArchivedFolder(runId, index) is not null)
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// Gives the run's existing folder, or the active path it would use, without creating anything.
    /// </summary>
    public string RunFolder(string runId)
    {
        RunIds.EnsureRunId(runId, nameof(runId));
        return FolderOf(runId);
    }

    public string ExecFolder(StepKey key)
    {
        RunIds.EnsureExecId(key.ExecId, nameof(key));
        // The exec id is checked here and the run id inside RunFolder. Nothing is created;
        // EnsureExecFolder does that.
        return Path.Combine(RunFolder(key.RunId), ExecFolderName, key.ExecId);
    }

    public string EnsureExecFolder(StepKey key)
    {
        RunIds.EnsureExecId(key.ExecId, nameof(key));
        RunIds.EnsureRunId(key.RunId, nameof(key));

        lock (_gate)
        {
            // Uses the run's current folder, so an archived run's executions go into its archived
            // folder.
            var folder = Path.Combine(FolderOf(key.RunId), ExecFolderName, key.ExecId);
            RunFiles.CreatePrivateDirectory(folder);
            return folder;
        }
    }

    public IReadOnlyList<UnreadableRun> ListUnreadable()
    {
        var result = new List<UnreadableRun>();
        // Looks at active runs only and takes no lock, so a file being rewritten at that moment
        // may be reported.
        foreach (var (id, folder) in RunFolders(ActiveRoot))
        {
            var file = Path.Combine(folder, RunFileName);
            if (!File.Exists(file))
            {
                // A run file set aside leaves the run without one
                var set = SafeAny(folder, RunFileName + CorruptSuffix + "*");
                result.Add(new UnreadableRun(id, folder, set
                    ? "Its run file could not be read and was set aside."
                    : "Its run file is missing.",
                    CanReset: false));
                continue;
            }

            // Ok, Missing and Unavailable states are not reported here.
            var (state, _) = ReadRunFile(file, id);
            if (state == RunFileState.Corrupt)
            {
                result.Add(new UnreadableRun(id, folder, "Its run file could not be read.", false));
            }
            else if (state == RunFileState.NewerSchema)
            {
                // Only this case allows a reset; a corrupt, too-large or missing run file does
                // not.
                result.Add(new UnreadableRun(id, folder,
                    "A newer version of Zensavex wrote this run.", CanReset: true));
            }
            else if (state == RunFileState.TooLarge)
            {
                result.Add(new UnreadableRun(id, folder,
                    "Its run file is larger than Zensavex reads.", CanReset: false));
            }
        }

        return result;
    }

    public IReadOnlyList<SpooledEvent> ReadInbox() => AutomationInbox.Read(InboxRoot);

    public void RemoveSpooled(SpooledEvent spooled)
    {
        ArgumentNullException.ThrowIfNull(spooled);

        // Only a file directly in the inbox, with the event suffix, is removed; a path from elsewhere is refused
        var path = Path.GetFullPath(spooled.Path);
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(InboxRoot), PathComparison)
            || !path.EndsWith(".event.json", StringComparison.Ordinal))
            throw new ArgumentException("Not a file of the event inbox.", nameof(spooled));

        AutomationInbox.Remove(spooled);
    }

    /// <summary>
    /// Windows and macOS usually compare file names without regard to case, so paths are compared
    /// that way on those systems and exactly elsewhere.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private string ActivePath(string runId) => Path.Combine(ActiveRoot, runId);

    // The folder a run is in, or the active folder it would be put in
    private string FolderOf(string runId) => ExistingFolder(runId) ?? ActivePath(runId);

    /// <summary>
    /// The active folder wins when a run somehow exists in both places.
    /// </summary>
    private string? ExistingFolder(string runId)
    {
        var active = ActivePath(runId);
        return Directory.Exists(active) ? active : FindArchivedFolder(runId);
    }

    // The archived folder of a run, by the index and, failing that, by searching the month folders, newest first
    private string? FindArchivedFolder(string runId, ArchiveIndex? index = null)
    {
        // Without a given index, the stored or cached one is used, and a missing index is not
        // rebuilt. A null index or a stale entry falls through to the scan below.
        index ??= TryIndexWithoutRebuild();
        if (index?.Runs.TryGetValue(runId, out var month) is true)
        {
            var indexed = Path.Combine(DoneRoot, month, runId);
            if (Directory.Exists(indexed))
                return indexed;
        }

        foreach (var candidate in Months())
        {
            var folder = Path.Combine(DoneRoot, candidate, runId);
            if (Directory.Exists(folder))
                return folder;
        }

        return null;
    }

    /// <summary>
    /// Only names of four digits, a dash and two digits count. Sorting them descending by ordinal
    /// puts the newest zero-padded year-month first.
    /// </summary>
    private IEnumerable<string> Months()
    {
        string[] months;
        // An I/O or permission failure while listing gives no months, so archived runs are then
        // simply not found.
        try
        {
            if (!Directory.Exists(DoneRoot))
                return [];

            months = Directory.EnumerateDirectories(DoneRoot).Select(Path.GetFileName).OfType<string>()
                .Where(n => MonthPattern().IsMatch(n))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        Array.Sort(months, (a, b) => string.CompareOrdinal(b, a));
        return months;
    }

    private static IEnumerable<(string Id, string Folder)> RunFolders(string root)
    {
        string[] folders;
        try
        {
            if (!Directory.Exists(root))
                return [];
            // Enumeration is materialized inside the try, so listing errors are caught here and
            // not while the caller iterates.
            folders = Directory.EnumerateDirectories(root).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        return folders.Select(f => (Path.GetFileName(f), f))
            .Where(x => RunIds.IsValidRunId(x.Item1))
            .OrderBy(x => x.Item1, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Listing failures count as no match.
    /// </summary>
    private static bool SafeAny(string folder, string pattern)
    {
        try
        {
            return Directory.EnumerateFiles(folder, pattern).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns one read into a state. A null from RunFiles.ReadAllBytes means Missing, and
    /// RunDocuments.Parse decides between Ok, Corrupt and NewerSchema.
    /// </summary>
    private (RunFileState State, AutomationRun? Run) ReadRunFile(string file, string runId)
    {
        byte[]? bytes;
        try
        {
            // Capped at 32 MiB, the same limit Save enforces.
            bytes = RunFiles.ReadAllBytes(file, 32L << 20);
        }
        catch (InvalidDataException)
        {
            return (RunFileState.TooLarge, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read the run file of {RunId}", runId);
            return (RunFileState.Unavailable, null);
        }

        return bytes is null ? (RunFileState.Missing, null) : RunDocuments.Parse(bytes, runId);
    }

    // Set aside rather than deleted, so that the file can still be looked at; the run then reads as gone.
    private void Quarantine(string file, string runId)
    {
        // The suffix is computed before taking the lock, giving a name such as run.json.corrupt-
        // followed by the UTC ticks.
        var suffix = CorruptSuffix + _time.GetUtcNow().UtcTicks.ToString(CultureInfo.InvariantCulture);
        lock (_gate)
        {
            // Read again under the lock: a file rewritten in the meantime is not set aside
            if (ReadRunFile(file, runId).State != RunFileState.Corrupt)
                return;

            if (RunFiles.MoveAside(file, suffix))
                _logger.LogWarning("The run file of {RunId} could not be read; it was set aside", runId);
            else
                _logger.LogWarning("The run file of {RunId} could not be read, nor set aside", runId);
        }
    }

    /// <summary>
    /// SetItems replaces existing entries, so a key already pointing at another run now points at
    /// this one. Empty keys are skipped, and the result is false if the write fails.
    /// </summary>
    private bool IndexArchived(string runId, string month, ImmutableArray<string> keys)
    {
        var index = Index();
        var updated = index with
        {
            Runs = index.Runs.SetItem(runId, month),
            Keys = index.Keys.SetItems(keys.Where(k => !string.IsNullOrEmpty(k)).Select(k => KeyValuePair.Create(k, runId)))
        };

        return WriteIndex(updated);
    }

    private void UnindexArchived(string runId)
    {
        // Removes the run and every key that points at it. A failed write is logged inside
        // WriteIndex and otherwise ignored here.
        var index = Index();
        var updated = index with
        {
            Runs = index.Runs.Remove(runId),
            Keys = index.Keys.RemoveRange(index.Keys.Where(kv => string.Equals(kv.Value, runId, StringComparison.Ordinal))
                .Select(kv => kv.Key))
        };

        WriteIndex(updated);
    }

    // Removes the index, so that it is rebuilt from the folders when next needed.
    private void DropIndex()
    {
        // The cache is cleared first, so even if the delete fails this instance stops using the
        // old index.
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

    // The stored index, or one rebuilt from the folders and written back.
    private ArchiveIndex Index()
    {
        var stored = TryIndexWithoutRebuild();
        if (stored is not null)
            return stored;

        // If the rebuilt index cannot be written, it is still returned, and the next call rebuilds
        // it again.
        var rebuilt = Rebuild();
        WriteIndex(rebuilt);
        return rebuilt;
    }

    // The stored index if it can be trusted without reading the folders, or null; with no done folder at
    // all, an empty one.
    private ArchiveIndex? TryIndexWithoutRebuild()
    {
        // A missing index file with an existing done folder means it has to be rebuilt, so null is
        // returned.
        var file = new FileInfo(ArchiveIndexPath);
        if (!file.Exists)
            return Directory.Exists(DoneRoot) ? null : ArchiveIndex.Empty; // No archived runs yet

        var cache = _cache;
        // The cached index is reused only when both the length and the last write time match the
        // file on disk.
        if (cache is not null && cache.Length == file.Length && cache.WrittenAt == file.LastWriteTimeUtc)
            return cache.Index;

        try
        {
            var bytes = RunFiles.ReadAllBytes(ArchiveIndexPath, MaxIndexBytes);
            // A null from the read is treated as having no index.
            if (bytes is null)
                return null;

            var parsed = JsonSerializer.Deserialize<ArchiveIndexFile>(bytes, RunJson.File);
            // Only schema 1 is accepted. A file from another schema is rebuilt rather than read.
            if (parsed is not { Schema: 1 })
                return null;

            var runs = parsed.Runs ?? ImmutableSortedDictionary<string, string>.Empty;
            var keys = parsed.Keys ?? ImmutableSortedDictionary<string, string>.Empty;
            // One bad entry rejects the whole file: each run id must be valid and map to a month
            // name, and each key must be non-empty and map to a valid run id.
            if (!runs.All(kv => RunIds.IsValidRunId(kv.Key) && kv.Value is not null && MonthPattern().IsMatch(kv.Value))
                || !keys.All(kv => !string.IsNullOrEmpty(kv.Key) && RunIds.IsValidRunId(kv.Value)))
                return null;

            // The file stores sorted dictionaries. They are copied into lookups with the comparers
            // the rest of the index uses: ordinal for run ids, RunIndex.KeyComparer for keys.
            var index = new ArchiveIndex(
                ImmutableDictionary.CreateRange(StringComparer.Ordinal, runs),
                ImmutableDictionary.CreateRange(RunIndex.KeyComparer, keys));
            _cache = new IndexCache(index, file.Length, file.LastWriteTimeUtc);
            return index;
        }
        // An index that cannot be read is rebuilt from the folders
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException
                                       or ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private ArchiveIndex Rebuild()
    {
        var runs = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        var keys = ImmutableDictionary.CreateBuilder<string, string>(RunIndex.KeyComparer);

        // Oldest first, so that when a run is found in two months the newer of its folders is the one the
        // index points at
        foreach (var month in Months().Reverse())
        foreach (var (runId, folder) in RunFolders(Path.Combine(DoneRoot, month)))
        {
            // A run is indexed by its month even when its run file cannot be read; it then just
            // contributes no keys.
            runs[runId] = month;
            if (ReadRunFile(Path.Combine(folder, RunFileName), runId) is { State: RunFileState.Ok, Run: { } run })
                foreach (var key in run.CorrelationKeys.Where(k => !string.IsNullOrEmpty(k)))
                    keys[key] = runId;
        }

        return new ArchiveIndex(runs.ToImmutable(), keys.ToImmutable());
    }

    // False when the index could not be written; archived runs are then still found by their folders.
    private bool WriteIndex(ArchiveIndex index)
    {
        // Written as ordinally sorted dictionaries, so the same index always serializes to the
        // same bytes.
        var document = new ArchiveIndexFile(1, ImmutableSortedDictionary.CreateRange(StringComparer.Ordinal, index.Runs),
            ImmutableSortedDictionary.CreateRange(StringComparer.Ordinal, index.Keys));
        try
        {
            RunFiles.CreatePrivateDirectory(DoneRoot);
            DurableFile.Write(ArchiveIndexPath, JsonSerializer.SerializeToUtf8Bytes(document, RunJson.File),
                overwrite: true, _fileSystem, DurableFilePermissions.Private);

            // The cache is keyed by the file as it stands after the write, so the next
            // TryIndexWithoutRebuild uses the in-memory index without parsing the file again.
            var file = new FileInfo(ArchiveIndexPath);
            _cache = new IndexCache(index, file.Length, file.LastWriteTimeUtc);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not write the archived runs index");
            // On failure the cache is cleared, so the next lookup reads whatever file is on disk
            // or rebuilds it.
            _cache = null;
            return false;
        }
    }

    // A year-month folder name

    [GeneratedRegex("^[0-9]{4}-[0-9]{2}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex MonthPattern();

    /// <summary>
    /// Runs maps each archived run id to its month folder name. Keys maps each correlation key to
    /// the run id that holds it.
    /// </summary>
    private sealed record ArchiveIndex(ImmutableDictionary<string, string> Runs, ImmutableDictionary<string, string> Keys)
    {
        /// <summary>
        /// Returned when there is no done folder yet, meaning no run has been archived.
        /// </summary>
        public static ArchiveIndex Empty { get; } = new(
            ImmutableDictionary.Create<string, string>(StringComparer.Ordinal),
            ImmutableDictionary.Create<string, string>(RunIndex.KeyComparer));
    }

    /// <summary>
    /// The index together with the file length and last write time it was read or written at.
    /// </summary>
    private sealed record IndexCache(ArchiveIndex Index, long Length, DateTime WrittenAt);

    /// <summary>
    /// The on-disk shape of the index. Its Schema field must be 1 for the file to be read back.
    /// </summary>
    private sealed record ArchiveIndexFile(int Schema, ImmutableSortedDictionary<string, string> Runs,
        ImmutableSortedDictionary<string, string> Keys);
}
