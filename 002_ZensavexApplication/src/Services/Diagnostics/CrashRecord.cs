using System.Runtime.CompilerServices;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>The one crash-file piece of record. Written by the unhandled hooks, read by the next launch's report, banner, and log section.</summary>
public sealed record CrashRecord
{
    /// <summary>Bumped when the record's shape changes.</summary>
    public const int CurrentSchema = 1;
    /// <summary>
    /// Stored in the record's Source field so a reader can tell which hook caught the exception.
    /// </summary>
    public const string SourceAppDomain = "appdomain";
    public const string SourceDispatcher = "dispatcher";

    /// <summary>Text cap for the file and for what the log excerpt sees, so one huge stack cannot evict everything after it.</summary>
    internal const int MaxTextLength = 65536;
    /// <summary>
    /// Caps the walk down InnerException so a very deep or self-referencing chain still ends after
    /// sixteen names.
    /// </summary>
    private const int MaxTypeChain = 16;

    /// <summary>
    /// Defaults to the current schema on write; a file that omits it reads back with this value
    /// too.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;
    public required string Source { get; init; }
    public bool IsTerminating { get; init; }
    /// <summary>
    /// Always converted to UTC in From, so sorting and the file-name stem compare like with like.
    /// </summary>
    public required DateTimeOffset Utc { get; init; }
    public required string AppVersion { get; init; }
    public required string Build { get; init; }
    /// <summary>Outermost first, each the type's full name - the identity a same-signature run needs, which the rendered <see cref="Text"/> order need not show that way.</summary>
    public IReadOnlyList<string> TypeChain { get; init; } = [];
    public string Text { get; init; } = "";

    public static CrashRecord From(Exception exception, string source, bool isTerminating, DateTimeOffset utc,
        string appVersion, string build)
    {
        List<string> chain = [];
        // Falls back to the short name when FullName is null, so every entry in the chain is
        // non-null.
        for (Exception? n = exception; n is not null && chain.Count < MaxTypeChain; n = n.InnerException)
            chain.Add(n.GetType().FullName ?? n.GetType().Name);

        // Redacted once, here, where it becomes a file on disk: a third-party SDK exception
        // can carry a repository from our address bar, and the next launch's prompts show
        // this text. The type chain holds type names, never a URL.
        var text = GitUrlSecurity.RedactText(Describe(exception));
        // A 70,000-character text keeps its first 65,536 characters plus the truncation marker.
        if (text.Length > MaxTextLength)
            text = text[..MaxTextLength] + "\n[truncated]";
        return new CrashRecord
        {
            Source = source,
            IsTerminating = isTerminating,
            Utc = utc.ToUniversalTime(),
            AppVersion = appVersion,
            Build = build,
            TypeChain = chain,
            Text = text
        };
    }

    // Every step that can run arbitrary code, nested: an exception whose ToString() or Message getter throws must not be able to skip the file. The type name is the floor.
    private static string Describe(Exception exception)
    {
        // The record must be written even when describing the exception itself throws.
        try
        {
            return exception.ToString();
        }
        catch
        {
            var fallback = exception.GetType().FullName;
            try
            {
                return fallback + ": " + exception.Message;
            }
            catch
            {
                return fallback ?? "";
            }
        }
    }
}

/// <summary>Writes one crash file per unhandled exception into a folder that the next launch reads back.</summary>
public sealed class CrashRecorder(string crashesDir, string appVersion, string build, TimeProvider time)
{
    /// <summary>Most files of one build kept; files of other builds are not pruned by this build.</summary>
    public const int Keep = 20;
    /// <summary>Far past any real file (sub-kilobyte): a crash whose exception has hours of inner exceptions must not turn startup's read loop into reading a gigabyte. Bigger than this reads as nothing.</summary>
    private const long MaxRecordFileBytes = 1 << 20;
    /// <summary>
    /// Keyed weakly by the exception instance, so an exception that has been recorded can still be
    /// collected and the table does not grow for the life of the process.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, object> _recorded = [];
    private static readonly object Recorded = new();
    public string Folder { get; } = crashesDir;

    /// <summary>Records an exception exactly once. A function that rethrows is captured at every level, but the first record is the useful one.</summary>
    public bool TryRecord(Exception exception, string source, bool isTerminating)
    {
        try
        {
            // TryAdd fails for an instance already seen, which is what stops a rethrown exception
            // being written again at each level.
            if (!_recorded.TryAdd(exception, Recorded))
                return false;
            return TryWrite(Folder,
                CrashRecord.From(exception, source, isTerminating, time.GetUtcNow(), appVersion, build));
        }
        catch
        {
            // Recording runs inside unhandled-exception hooks, so any failure becomes false rather
            // than a second exception.
            return false;
        }
    }

    /// <summary>Writes the record under a fresh name and prunes older files of its build. Never throws.</summary>
    public static bool TryWrite(string dir, CrashRecord record)
    {
        try
        {
            // Created on each write, so a folder deleted since the last crash does not lose the
            // next one.
            System.IO.Directory.CreateDirectory(dir);
            var content = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(record, DiagnosticsJson.Options);
            // Ordinal order is chronological order at millisecond resolution; the timestamp is in the name so a directory listing reads in order without opening anything.
            var stem = record.Utc.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", System.Globalization.CultureInfo.InvariantCulture);
            // Pruning only runs after a successful write, so a failed write never deletes older
            // files.
            if (!WriteUnderFreeName(dir, stem, content))
                return false;
            Prune(dir, record.Build);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Newest first. Skips any file that will not read, rather than failing the pass: a crash mid-write or a newer build's file is not a reason to lose the ones around it.</summary>
    public static IReadOnlyList<CrashRecordFile> ReadAll(string dir)
    {
        List<CrashRecordFile> files = [];
        foreach (var path in DiagnosticsJson.JsonFilesIn(dir))
            if (TryRead(path) is { } record)
                files.Add(new CrashRecordFile(path, record));
        // Sorted by the recorded time, not by file name, so a renamed or copied file still lands
        // in time order.
        files.Sort((a, b) => b.Record.Utc.CompareTo(a.Record.Utc));
        return files;
    }

    // Fresh names, not an overwrite: two crashes in one millisecond must not take each other's files.
    private static bool WriteUnderFreeName(string dir, string stem, byte[] content)
    {
        // Names run stem.json, then stem-2.json up to stem-9.json.
        for (var attempt = 1; attempt <= 9; attempt++)
        {
            var path = Path.Combine(dir, attempt == 1 ? stem + ".json" : $"{stem}-{attempt}.json");
            if (File.Exists(path))
                continue;
            try { DiagnosticsJson.WriteNew(path, content); }
            catch (IOException) when (File.Exists(path)) { continue; }
            return true;
        }
        // Nine for one millisecond and one stem is already a misbehaving caller.
        return false;
    }

    /// <summary>
    /// Files that will not read, or whose build field is absent, count toward this build's twenty,
    /// so unreadable leftovers get removed too.
    /// </summary>
    private static void Prune(string dir, string build)
    {
        foreach (var path in DiagnosticsJson.JsonFilesIn(dir).OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                     .Where(f => TryRead(f)?.Build is not { } b || string.Equals(b, build, StringComparison.Ordinal)).Skip(Keep))
            DiagnosticsJson.TryDelete(path);
    }

    private static CrashRecord? TryRead(string path)
    {
        try
        {
            // Checked before reading so an oversized file is never loaded into memory.
            if (new FileInfo(path).Length > MaxRecordFileBytes)
                return null;
            return System.Text.Json.JsonSerializer.Deserialize<CrashRecord>(File.ReadAllBytes(path), DiagnosticsJson.Options);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>A record together with the file it was read from, so a caller that acts on it can address that file.</summary>
public sealed record CrashRecordFile(string Path, CrashRecord Record);
