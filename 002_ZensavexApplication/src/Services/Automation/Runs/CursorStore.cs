using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// What the event pollers (§5.6) have delivered: the dedupe keys of delivered events; the per-watch cursors.
/// <para>
/// A different file from the inbox ("runs.json"): the inbox tells the loop what to run; this one
/// remembers what the pollers have seen. Losing it restarts the pollers from their baselines.
/// </para>
/// </summary>
public sealed class CursorStore
{
    /// <summary>How long a cursor is remembered without being set again (§8.7 GC).</summary>
    public static readonly TimeSpan CursorLifetime = TimeSpan.FromDays(30);

    public const int CurrentSchema = 1;
    public const int MaxDeliveredKeys = 2000;
    internal const int MaxFileBytes = 16 * 1024 * 1024;

    private readonly string _path;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    private readonly Lock _gate = new();
    /// <summary>
    /// Delivered keys in arrival order, so the oldest can be dropped first once the count passes
    /// MaxDeliveredKeys; _deliveredSet mirrors it for lookups and must always hold the same keys.
    /// </summary>
    private LinkedList<string> _delivered = new();
    private HashSet<string> _deliveredSet = new(StringComparer.Ordinal);
    /// <summary>
    /// Cursor keys ignore case, while delivered keys are matched exactly.
    /// </summary>
    private Dictionary<string, Entry> _cursors = new(StringComparer.OrdinalIgnoreCase);
    private bool _loaded;
    private bool _dirty;

    public CursorStore(IAutomationPaths paths, IFolderFileSystem fileSystem, TimeProvider time, ILogger<CursorStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = paths.CursorsFile;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>Has this event been delivered already?</summary>
    public bool WasDelivered(string dedupeKey)
    {
        ArgumentNullException.ThrowIfNull(dedupeKey);
        using var scope = _gate.EnterScope();
        EnsureLoaded();
        return _deliveredSet.Contains(dedupeKey);
    }

    /// <summary>Remember a delivered event's key; the oldest are forgotten past the cap.</summary>
    public void MarkDelivered(string dedupeKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(dedupeKey);
        using var scope = _gate.EnterScope();
        EnsureLoaded();
        if (_deliveredSet.Add(dedupeKey))
        {
            _delivered.AddLast(dedupeKey);
            while (_delivered.Count > MaxDeliveredKeys)
            {
                // Removing from the set before the list keeps the two in step; the set entry is
                // taken from the list's head, so the key evicted is always the oldest.
                _deliveredSet.Remove(_delivered.First!.Value);
                _delivered.RemoveFirst();
            }
            _dirty = true;
        }
        // Runs even when the key was already known, so a save that failed earlier is retried on
        // the next delivery.
        SaveLocked();
    }

    /// <summary>The stored cursor, if any (the caller may hand back what it gets).</summary>
    public RunValue? Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        using var scope = _gate.EnterScope();
        EnsureLoaded();
        return _cursors.TryGetValue(key, out var entry) ? entry.Value : null;
    }

    /// <summary>Store a cursor; null removes it; equal values are not rewritten.</summary>
    public void Set(string key, RunValue? value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var scope = _gate.EnterScope();
        EnsureLoaded();
        // Removing a key that is absent marks nothing dirty, so no write follows.
        if (value is null) { _dirty |= _cursors.Remove(key); return; }
        var now = _time.GetUtcNow();
        if (_cursors.TryGetValue(key, out var existing) && existing.Value.Equals(value))
        {
            // A steady cursor only refreshes its stamp, at most daily — otherwise a busy poller's
            // cursor is rewritten on every tick and "the same value is not rewritten" fails for it.
            _cursors[key] = existing with { At = now };
            // Example: a cursor stamped 30 hours ago and set again to the same value is marked
            // dirty; one stamped 2 hours ago only gets its in-memory stamp refreshed and waits for
            // another change to be written.
            _dirty |= now - existing.At > TimeSpan.FromDays(1);
            return;
        }
        _cursors[key] = new Entry(value, _time.GetUtcNow());
        _dirty = true;
    }

    /// <summary>Write the file if anything changed since the last write.</summary>
    public void Save()
    {
        using var scope = _gate.EnterScope();
        EnsureLoaded();
        SaveLocked();
    }

    private void SaveLocked()
    {
        if (!_dirty)
        {
            return;
        }
        var now = _time.GetUtcNow();
        // Expiry runs only when a write is due, so a cursor older than CursorLifetime can stay
        // readable from memory until the next save.
        foreach (var key in _cursors.Where(c => now - c.Value.At > CursorLifetime).Select(c => c.Key).ToList())
        {
            _cursors.Remove(key);
        }
        var file = new CursorFile(
            CurrentSchema,
            _delivered.ToArray().AsImmutableArray(),
            _cursors.ToImmutableSortedDictionary(c => c.Key, c => new CursorEntry(c.Value.Value, c.Value.At), StringComparer.Ordinal));
        try
        {
            RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(_path));
            DurableFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(file, RunJson.File), overwrite: true, _fileSystem, DurableFilePermissions.Private);
            // Cleared only after the write succeeds, so a failed write leaves the data marked for
            // the next save.
            _dirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A save that fails keeps what is in memory; the next write tries again.
            _logger.LogWarning(ex, "The automation cursors could not be saved; they are kept in memory and written again later");
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // Set before reading, so a read that fails is never tried again in this process; the store
        // then carries on from empty.
        _loaded = true;
        byte[]? bytes;
        try
        {
            bytes = RunFiles.ReadAllBytes(_path, MaxFileBytes);
        }
        catch (InvalidDataException)
        {
            SetAside();
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The automation cursors could not be read; the pollers start from the runs' own baselines");
            return;
        }
        // No file yet: start empty without a warning.
        if (bytes is null)
        {
            return;
        }
        CursorFile? file;
        try
        {
            file = JsonSerializer.Deserialize<CursorFile>(bytes, RunJson.File);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            file = null;
        }
        if (file is null || file.Schema > CurrentSchema)
        {
            if (file is null)
            {
                SetAside();
            }
            else
            {
                _logger.LogWarning("The automation cursors were written by a newer Zensavex; this one starts from the runs' own baselines");
            }
            return;
        }
        // Empty keys are dropped, and only the newest MaxDeliveredKeys are kept, matching the cap
        // MarkDelivered enforces.
        var delivered = file.Delivered.Where(k => !string.IsNullOrEmpty(k)).TakeLast(MaxDeliveredKeys);
        foreach (var key in delivered)
        {
            if (_deliveredSet.Add(key))
            {
                _delivered.AddLast(key);
            }
        }
        foreach (var (key, entry) in file.Cursors)
        {
            // Entries with no value are skipped, so Get never returns a stored null.
            if (!string.IsNullOrEmpty(key) && entry?.Value is not null)
            {
                _cursors[key] = new Entry(entry.Value, entry.At);
            }
        }
    }

    private void SetAside()
    {
        if (RunFiles.MoveAside(_path, ".corrupt"))
        {
            _logger.LogWarning("The automation cursors file was not one; it was set aside and the cursors start empty");
        }
    }

    private sealed record Entry(RunValue Value, DateTimeOffset At);

    private sealed record CursorFile(int Schema, ImmutableArray<string> Delivered, ImmutableSortedDictionary<string, CursorEntry> Cursors)
    {
        /// <summary>
        /// A missing or null array in the JSON becomes empty, so the loader can enumerate without
        /// null checks.
        /// </summary>
        public ImmutableArray<string> Delivered { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Delivered);

        public ImmutableSortedDictionary<string, CursorEntry> Cursors { get; init => field = value ?? ImmutableSortedDictionary<string, CursorEntry>.Empty; } = Cursors ?? ImmutableSortedDictionary<string, CursorEntry>.Empty;
    }

    private sealed record CursorEntry(RunValue Value, DateTimeOffset At);
}
