/*
 * Keeps each workflow's records in one JSON file under the memory root and serves write, read and
 * search through Apply. Each call validates the workflow id, then reads and parses the whole file,
 * acts on the list and, for a write only, saves it back, all under one lock so callers in this
 * process cannot interleave a read-modify-write. Records stay in insertion order, and reads and
 * searches walk it backwards so the newest come first.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Zensavex.Application.Services.Automation.Runs;
using Dto = Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A workflow's own memory — a JSON file of records, newest last, named by the workflow id.
/// Bounded to <see cref="MaxRecords"/> records per workflow.
/// </summary>
public sealed class RunMemoryStore
{
    public const int MaxRecords = 1000;
    /// <summary>
    /// An oversized file reaches callers as an IOException from Read rather than being loaded.
    /// </summary>
    private const long MaxFileBytes = 16L * 1024 * 1024;
    private readonly string _root;
    private readonly Domain.Interfaces.IFolderFileSystem _fileSystem;
    private readonly Lock _gate = new();

    public RunMemoryStore(IAutomationPaths paths, Domain.Interfaces.IFolderFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _root = paths.MemoryRoot;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public Dto.RunValue Apply(string workflowId, string operation, string? query, Dto.RunValue? record, int limit,
        string recordId, DateTimeOffset now)
    {
        if (!WorkflowSlug.IsValidId(workflowId)) throw new ArgumentException("Not a workflow id.", nameof(workflowId));
        var path = Path.Combine(_root, workflowId + ".json");
        lock (_gate)
        {
            var entries = Read(path);
            switch (operation)
            {
                case "write":
                    break;
                case "read":
                    // A limit of zero or below still returns one record; with five stored and
                    // limit 2, the two latest come back.
                    return Records(entries.AsEnumerable().Reverse().Take(Math.Max(1, limit)));
                case "search":
                    // An empty or blank query yields no words, so All is vacuously true and every
                    // record matches, newest first.
                    var words = Words(query);
                    return Records(entries.AsEnumerable().Reverse()
                        .Where(e => words.All(w => e.Record.ToJson().Contains(w, StringComparison.OrdinalIgnoreCase)))
                        .Take(Math.Max(1, limit)));
                default:
                    throw new ArgumentException($"“{operation}” is not a memory operation.", nameof(operation));
            }

            var entry = new Entry(recordId, now, record ?? Dto.RunValue.Null);
            var existing = entries.FindIndex(e => string.Equals(e.Id, recordId, StringComparison.Ordinal));
            // Rewriting an existing id swaps the entry in place: its At is updated, but it keeps
            // its old position, so read and search do not treat it as newest.
            if (existing >= 0) entries[existing] = entry; else entries.Add(entry);
            // Trimming removes from the front, the oldest entries; with 1001 entries, only the
            // first is dropped.
            if (entries.Count > MaxRecords) entries.RemoveRange(0, entries.Count - MaxRecords);
            RunFiles.CreatePrivateDirectory(_root);
            DurableFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(entries, Dto.RunJson.File), overwrite: true,
                _fileSystem, DurableFilePermissions.Private);
            return Dto.RunValue.Map(("id", Dto.RunValue.Of(recordId)), ("count", Dto.RunValue.Of(entries.Count)));
        }
    }

    private static Dto.RunValue Records(IEnumerable<Entry> entries) => Dto.RunValue.Map(("records",
        Dto.RunValue.List(entries.Select(e => Dto.RunValue.Map(("id", Dto.RunValue.Of(e.Id)),
            ("at", Dto.RunValue.Of(e.At.ToString("O", System.Globalization.CultureInfo.InvariantCulture))),
            ("record", e.Record))))));

    private static ImmutableArray<string> Words(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return ImmutableArray<string>.Empty;
        var words = new List<string>();
        var word = new StringBuilder();
        foreach (var ch in query)
        {
            // Any character that is not a letter or digit ends a word, so "deploy, Deploy-42"
            // gives deploy and 42 after the case-insensitive dedupe.
            if (char.IsLetterOrDigit(ch)) { word.Append(ch); continue; }
            if (word.Length > 0) words.Add(word.ToString());
            word.Clear();
        }
        if (word.Length > 0) words.Add(word.ToString());
        return words.Distinct(StringComparer.OrdinalIgnoreCase).ToArray().ToImmutableArray();
    }

    private static List<Entry> Read(string path)
    {
        byte[]? bytes;
        try { bytes = RunFiles.ReadAllBytes(path, MaxFileBytes); }
        catch (InvalidDataException ex) { throw new IOException("The workflow's memory is too large to read.", ex); }
        if (bytes is null) return [];
        // Entries without an id are dropped here, so a write never matches them and they are gone
        // from the file after the next save.
        try { return JsonSerializer.Deserialize<List<Entry>>(bytes, Dto.RunJson.File)?.Where(e => e?.Id is not null).ToList() ?? []; }
        catch (JsonException) when (RunFiles.MoveAside(path, ".corrupt")) { return []; }
        catch (JsonException) { throw new IOException("The workflow's memory cannot be read."); }
    }

    private sealed record Entry(string Id, DateTimeOffset At, Dto.RunValue Record)
    {
        /// <summary>
        /// Both the constructor value and any init assignment pass through a null check, so Record
        /// is never null when search calls ToJson on it.
        /// </summary>
        private readonly Dto.RunValue _record = Record ?? Dto.RunValue.Null;

        public Dto.RunValue Record
        {
            get => _record;
            init => _record = value ?? Dto.RunValue.Null;
        }
    }
}
