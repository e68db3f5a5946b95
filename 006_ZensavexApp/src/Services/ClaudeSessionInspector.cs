using System.Buffers;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// app://<c>IClaudeSessionInspector</c> — resolves the Claude session for a worktree (app://58) and
/// reads the tail of its transcript (<c>~/.claude/projects/&lt;dashified path&gt;/&lt;id&gt;.jsonl</c>) to surface the
/// current model / effort / context-window occupancy, which Claude only reports as ambient telemetry.
/// Stateless but for the session ledger cache — every call re-derives from disk, so relaunching a
/// session (app://20) simply reads the new file. Errors (no project dir yet, file vanished, unrecognised
/// format) collapse to <c>null</c> so the UI can hide the affordance rather than show an error state
/// (app://20 AC 6).
///
/// Grounding (app://20, draft — pins the format, see Claude/PLAN.md "Upstream deltas"): the directory slug
/// is the worktree path with every non-alphanumeric character turned to <c>-</c> (app://58 owns that); the
/// transcript is the most recently modified <c>*.jsonl</c> there, accompanied by a <c>&lt;id&gt;/subagents/</c>
/// sibling (also grounded). Transcript lines we consume: <c>user</c>/<c>assistant</c> records (<c>message.model</c>,
/// <c>message.usage</c>, <c>timestamp</c>; <c>sessionId</c> too when present) and optional
/// <c>{"type":"ai-title","aiTitle":"…"}</c> lines — the newest of which is the session's title when one
/// exists (<c>GetSessionTitleAsync</c>). Every other line shape is skipped without inspecting its
/// contents. Only the tail of the file is read — a transcript can be megabytes and we read it constantly
/// ([app://101] added title reads, which share each status poll's tail read) — so the parse is capped at
/// the trailing <see cref="TailBytes"/>; the first line of that window is almost certainly partial and the
/// parser skips it.
/// </summary>
public sealed class ClaudeSessionInspector : IClaudeSessionInspector
{
    /// <summary>The trailing window read from a transcript — what the per-poll parse is capped at.</summary>
    internal const int TailBytes = 256 * 1024;

    /// <summary>The byte budget one stats pass may read, shared across all of a session's files.</summary>
    internal const int StatsReadBudgetBytes = 8 * 1024 * 1024;

    /// <summary>The incremental chunk the boundary scan reads past the budgeted window while it looks for a newline.</summary>
    private const int LineProbeStepBytes = 1 * 1024 * 1024;

    /// <summary>A safety ceiling on the boundary scan alone, so a legitimately long line (well beyond a typical message) is not mistaken for truncation.</summary>
    private const int MaxLineProbeBytes = 64 * 1024 * 1024;

    /// <summary>PLAN.md: in-memory incremental cache across save ticks in this process. No persistence.</summary>
    internal int CachedSessionCountForTests
    {
        get { lock (_statsLock) { return _sessions.Count; } }
    }

    public async Task<ClaudeSessionUsage?> GetLatestSessionAsync(
        string worktreePath, string? knownTranscriptPath = null, string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var transcript = ResolveTranscript(worktreePath, knownTranscriptPath, claudeConfigDir);
            if (transcript is null) return null;
            var tail = await ReadTailAsync(transcript, cancellationToken);
            var usage = ClaudeTranscriptParser.ParseLastAssistant(tail);
            if (usage is null) return null;
            SessionLedgerFacts? ledger;
            try
            {
                // The stats pass does blocking file I/O under a lock, so it runs off the caller's
                // thread.
                ledger = await Task.Run(() => ComputeSessionStats(transcript, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                ledger = null;
            }
            // When the records carry no sessionId, fall back to the file-name stem, which is the
            // id the directory layout uses.
            var sessionId = string.IsNullOrEmpty(usage.SessionId)
                ? Path.GetFileNameWithoutExtension(transcript)
                : usage.SessionId;
            // ClaudeSessionUsage.SessionId is "the transcript's sessionId, or the file name
            // stem when the records don't carry one" — [app://92]'s launch prompt matches by it.
            return usage with
            {
                SessionId = sessionId,
                TokenStats = ledger?.Stats,
                TranscriptPath = transcript,
                CostState = ledger?.CostState,
                FirstEventUtc = ledger?.FirstEventUtc,
                AppendedSinceCostState = ledger?.AppendedSinceCostState,
                FirstEventAfterCostStateUtc = ledger?.FirstEventAfterCostStateUtc,
                LedgerPending = ledger?.Pending ?? false,
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null; // best-effort: last-known display must not fail because of the transcript
        }
    }

    /// <summary>PLAN.md app://101 — newest <c>ai-title</c> in the same trailing window; <c>null</c> while none exists yet.</summary>
    public async Task<string?> GetSessionTitleAsync(
        string worktreePath, string? knownTranscriptPath = null, string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var transcript = ResolveTranscript(worktreePath, knownTranscriptPath, claudeConfigDir);
            return transcript is null
                ? null
                : AgentSessionTitle.Sanitize(ClaudeTranscriptParser.ParseLastAiTitle(await ReadTailAsync(transcript, cancellationToken)));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null; // best-effort: never cancels the status write
        }
    }

    private static string? ResolveTranscript(string worktreePath, string? knownTranscriptPath, string? claudeConfigDir)
    {
        // A caller-supplied path wins only while the file still exists. Otherwise the newest
        // transcript in the project directory is used, which picks up relaunched sessions.
        if (knownTranscriptPath is { Length: > 0 } known && File.Exists(known)) return known;
        return PickNewestTranscript(ClaudePaths.ProjectDirFor(worktreePath, claudeConfigDir));
    }

    /// <summary><c>&lt;settings&gt;.json</c> model, effort, and <c>env.ANTHROPIC_MODEL</c> — the resume launcher's lowest-precedence defaults.</summary>

    public async Task<ClaudeDefaultsInfo?> GetDefaultsAsync(string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = Path.Combine(ClaudePaths.HomeFor(claudeConfigDir), "settings.json");
            if (!File.Exists(settings)) return null;
            var json = await File.ReadAllTextAsync(settings, cancellationToken);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A settings file whose root is not an object is treated as absent.
            if (root.ValueKind != JsonValueKind.Object) return null;
            return new ClaudeDefaultsInfo(GetString(doc.RootElement, "model"), GetString(doc.RootElement, "effortLevel"))
            {
                ModelEffortLevels = ReadModelEffortLevels(doc.RootElement),
                EnvModel = root.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Object
                    ? GetString(env, "ANTHROPIC_MODEL")
                    : null,
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null; // best-effort — never block a launch/status path on a settings read
        }
    }

    /// <summary>Newest top-level <c>*.jsonl</c> by last write; subagent transcripts live one level down
    /// (<c>&lt;id&gt;/subagents/</c>), so the non-recursive enumeration never picks one up.</summary>
    private static string? PickNewestTranscript(string projectDir) =>
        Directory.Exists(projectDir)
            ? new DirectoryInfo(projectDir).EnumerateFiles("*.jsonl", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName
            : null;

    private static async Task<string?> ReadTailAsync(string path, CancellationToken ct)
    {
        // ReadWrite and Delete sharing let the assistant keep appending to the file, or rotate it,
        // while it is read.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length == 0) return null;
        // Start at most 256 KiB before EOF. The first line of that window is usually cut
        // mid-record, and the parser skips it.
        var start = Math.Max(0, stream.Length - TailBytes);
        stream.Seek(start, SeekOrigin.Begin);
        // Decoding from an arbitrary byte offset may split a UTF-8 sequence at the start. Any
        // garbled text lands in the partial first line, which is discarded.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadToEndAsync(ct);
    }

    // ------------------------------------------------------------------ streaming session ledger ([app://111])
    //
    // Accumulation lives in `ClaudeSessionLedger` /
    // `ClaudeUsageAccumulator`; this class owns only the file-tailing lifecycle.

    private readonly object _statsLock = new();
    private readonly Dictionary<string, SessionCacheEntry> _sessions =
        new(StringComparer.Ordinal);
    private const int MaxCachedSessions = 8;

    private sealed class FileTally(bool recordMessages)
    {
        public long ConsumedBytes;
        public readonly ClaudeUsageAccumulator Accumulator = new(recordMessages);
        public void Reset() { ConsumedBytes = 0; Accumulator.Reset(); }
    }

    private sealed class SessionCacheEntry
    {
        public readonly Dictionary<string, FileTally> Files =
            new(StringComparer.Ordinal);
        public DateTime LastUsedUtc;
    }

    /// <summary>The facts one save-tick passes back into <c>AgentStatusFile.Upsert</c>: the ledger
    /// stats (<c>null</c> while empty — preserved and not yet written, I1), plus the byte-reconciled
    /// cost facts and the ledger's event-time signal (<c>null</c> while <c>Pending</c> — only
    /// meaningful with it).</summary>
    private sealed record SessionLedgerFacts(
        ClaudeSessionTokenStats? Stats, ClaudeCostState? CostState, DateTime? FirstEventUtc,
        ClaudeTokenTotals? AppendedSinceCostState, DateTime? FirstEventAfterCostStateUtc = null,
        bool Pending = false);

    /// <summary>One incremental pass across the session's live files under the lock. The transcript's
    /// main ledger charges to its own slot; subagent files charge to <c>Subagents</c>
    /// and count toward the shown breakdown. When the read budget runs out before every file is fully
    /// consumed, the facts come back <c>Pending</c> without cost facts.</summary>
    private SessionLedgerFacts? ComputeSessionStats(string transcriptPath, CancellationToken ct)
    {
        // The lock serialises passes, because the tallies are mutated in place. Two concurrent
        // polls of the same session would otherwise double-count appended bytes.
        lock (_statsLock)
        {
            var sessionId = Path.GetFileNameWithoutExtension(transcriptPath);
            var subagentDir = Path.Combine(
                Path.GetDirectoryName(transcriptPath) ?? string.Empty, sessionId, "subagents");
            var childPaths = Directory.Exists(subagentDir)
                ? Directory.EnumerateFiles(subagentDir, "agent-*.jsonl", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .ToList()
                : [];

            var entry = GetOrCreateEntry(transcriptPath);
            var live = new HashSet<string>(childPaths, StringComparer.Ordinal) { transcriptPath };
            // Tallies for files that no longer exist, or are no longer children, are dropped so
            // their counts leave the totals.
            foreach (var stale in entry.Files.Keys.Where(k => !live.Contains(k)).ToList())
                entry.Files.Remove(stale);

            long budget = StatsReadBudgetBytes;
            // The main transcript is consumed first, so it gets first claim on the shared budget.
            // Only subagent files record per-message usage.
            var complete = ConsumeAppendedBytes(entry, transcriptPath, recordMessages: false, ref budget);
            foreach (var childPath in childPaths)
            {
                ct.ThrowIfCancellationRequested();
                // Once the budget is spent, the remaining subagent files are left for a later pass
                // and the result is marked Pending.
                if (budget <= 0) { complete = false; break; }
                complete &= ConsumeAppendedBytes(entry, childPath, recordMessages: true, ref budget);
            }

            // The main tally is missing only if its entry was never created, which cannot happen
            // after the call above. This guard returns empty facts.
            if (!entry.Files.TryGetValue(transcriptPath, out var main))
                return new SessionLedgerFacts(null, null, null, null);
            var subagents = childPaths
                .Select(f => entry.Files.TryGetValue(f, out var tally)
                    ? tally.Accumulator.Messages
                    : Enumerable.Empty<ClaudeMessageUsage>())
                .ToList();
            var composed = ClaudeSessionLedger.Compose(
                sessionId, main.Accumulator, subagents);
            var merged = new ClaudeSessionTokenStats(composed.Main, composed.Subagents, childPaths.Count);
            // Cost facts are only valid once every byte is reconciled. While Pending they are
            // withheld, and only the running stats and earliest event time go back. An all-zero
            // total is reported as null.
            return complete
                ? new SessionLedgerFacts(
                    merged.Total.IsZero ? null : merged, composed.CostState,
                    composed.EarliestEventUtc, composed.AppendedSinceCostState,
                    composed.FirstEventAfterCostStateUtc)
                : new SessionLedgerFacts(merged.Total.IsZero ? null : merged, null, composed.EarliestEventUtc, null,
                    Pending: true);
        }
    }

    private SessionCacheEntry GetOrCreateEntry(string transcriptPath)
    {
        if (!_sessions.TryGetValue(transcriptPath, out var entry))
        {
            _sessions[transcriptPath] = entry = new SessionCacheEntry();
            // Bound the cache to 8 sessions by evicting the least recently used entry other than
            // the one just added. Reaching 9 entries removes exactly one.
            if (_sessions.Count > MaxCachedSessions)
            {
                var oldest = _sessions.Where(kv => !ReferenceEquals(kv.Value, entry))
                    .OrderBy(kv => kv.Value.LastUsedUtc).First().Key;
                _sessions.Remove(oldest);
            }
        }
        entry.LastUsedUtc = DateTime.UtcNow;
        return entry;
    }

    /// <summary>Reads the bytes appended to <paramref name="path"/> since the last pass, up to the shared
    /// <paramref name="budget"/>, and feeds every complete line to the file's accumulator; a file shorter
    /// than what was already consumed is treated as rewritten and re-read from the start.
    /// Returns false when the remaining byte budget (shared across all files of the session) was too
    /// small to cover the appended bytes — the caller marks the session as "stats incomplete".</summary>
    private static bool ConsumeAppendedBytes(SessionCacheEntry entry, string path, bool recordMessages, ref long budget)
    {
        try
        {
            if (!entry.Files.TryGetValue(path, out var tally))
                entry.Files[path] = tally = new FileTally(recordMessages);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the consumed offset was truncated or replaced, so its tally
            // restarts from zero rather than seeking past the end.
            if (stream.Length < tally.ConsumedBytes) tally.Reset();
            var available = stream.Length - tally.ConsumedBytes;
            if (available <= 0) return true;
            stream.Seek(tally.ConsumedBytes, SeekOrigin.Begin);
            // Never read more than the shared budget. For example, with 3 MiB left and 5 MiB
            // appended, only 3 MiB is read and the rest waits for a later pass.
            var toRead = (int)Math.Min(available, budget);
            var chunk = new byte[toRead];
            var read = ReadFully(stream, chunk, 0, toRead);

            // Torn-tail handling (app://SAFETY.md): never ingest past the last newline. The scan beyond
            // the read budget is per-line probing (LineProbeStepBytes) only — not a second opinion on when
            // the budget ends.
            var lastNewline = chunk.AsSpan(0, read).LastIndexOf((byte)'\n');
            // Without a newline in the budgeted window, keep reading in 1 MiB steps until a
            // newline appears, the probe reaches 64 MiB, or EOF. This extension is not charged as
            // extra budget beyond what is actually ingested below.
            while (lastNewline < 0 && read < MaxLineProbeBytes && tally.ConsumedBytes + read < stream.Length)
            {
                var more = (int)Math.Min(LineProbeStepBytes, stream.Length - tally.ConsumedBytes - read);
                Array.Resize(ref chunk, read + more);
                var moreRead = ReadFully(stream, chunk, read, more);
                if (moreRead == 0) break;
                read += moreRead;
                lastNewline = chunk.AsSpan(0, read).LastIndexOf((byte)'\n');
            }
            // No newline anywhere in what was read, so the whole read is a single unterminated
            // line.
            if (lastNewline < 0)
            {
                // Partial line only: the file end is a truncated line unless we read up to EOF. An
                // oversized first line stays complete once fully read — "no newline in the window yet"
                // is not the same as "the file is mid-line".
                if (tally.ConsumedBytes + read >= stream.Length) return true;
                // A line longer than the probe ceiling is skipped without being parsed: its bytes
                // are marked consumed so later passes move past it, and the pass reports
                // incomplete.
                tally.ConsumedBytes += read;
                budget -= read;
                return false;
            }
            // Ingest only through the last newline. The bytes after it stay unconsumed and are
            // re-read on the next pass, once the writer has finished that line.
            var cut = lastNewline + 1;
            foreach (var line in Encoding.UTF8.GetString(chunk, 0, cut).Split('\n'))
                tally.Accumulator.ConsumeLine(line);
            tally.ConsumedBytes += cut;
            budget -= cut;
            // Complete only when the unconsumed torn remainder runs to EOF. If the budget stopped
            // the read short of the file end, this is false.
            return tally.ConsumedBytes + (read - cut) >= stream.Length;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
    {
        var total = 0;
        // A single Read may return fewer bytes than requested. The loop keeps reading until count
        // is reached or EOF, where it returns 0, and may return short.
        while (total < count)
        {
            var n = stream.Read(buffer, offset + total, count - total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }


    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Best-effort <c>modelSettings.&lt;model id&gt;.effortLevel</c> map — sparse by design upstream (populated only after a change
    /// while that model is active), hence optional and ignored for named-alias effort resolution (see <see cref="ClaudeSessionInspector.GetDefaultsAsync"/>).</summary>
    private static IReadOnlyDictionary<string, string>? ReadModelEffortLevels(JsonElement root)
    {
        if (!root.TryGetProperty("modelSettings", out var ms) || ms.ValueKind != JsonValueKind.Object) return null;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in ms.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.Object) continue;
            var effort = GetString(prop.Value, "effortLevel");
            // Models with no string effort, or an empty one, are left out. An empty map becomes
            // null so callers see "no overrides".
            if (effort is { Length: > 0 }) map[prop.Name] = effort;
        }
        return map.Count > 0 ? map : null;
    }
}
