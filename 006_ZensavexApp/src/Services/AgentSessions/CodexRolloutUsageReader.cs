using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ZensavexAppService = Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Reads what an interactive codex TUI session has consumed: the most recent `<c>token_count</c>`
/// record in its rollout file, plus the sibling sessions spawned through `<c>spawn_agent</c>`.
/// </summary>
/// <remarks>
/// <para>
/// A rollout is a JSON-lines file the harness appends to for the whole session, and its latest
/// state is always in the most recent records, so every read below walks the file from the bottom.
/// </para>
///
/// <para>
/// Session id is derived from the file name — `rollout-&lt;timestamp&gt;-&lt;id&gt;.jsonl` — when the
/// metadata record does not carry one.
/// </para>
///
/// <para>
/// Results are memoised per id (misses retried after an interval), per worktree, and per file.
/// Each cache is bounded.
/// </para>
/// </remarks>
public sealed partial class CodexRolloutUsageReader : ZensavexAppService.IHarnessSessionUsageReader {
    /// <summary>
    /// The backward and forward walks read in chunks of this size. PrefixBytes is how much of each
    /// line's start is searched for its type and timestamp.
    /// </summary>
    internal const int ChunkBytes = 256 * 1024;
    internal const int PrefixBytes = 256;

    /// <summary>
    /// The most a backward scan reads in one pass. Reaching it yields a partial figure rather than
    /// an error, because an error here would blank the meter for the launch it watches.
    /// </summary>
    internal const long DefaultMaxScanBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The most a walk decodes for one record. A latest-state record is small; a record past this
    /// is not one, and it is skipped.
    /// </summary>
    internal const long MaxForwardBytes = 8L * 1024 * 1024;

    private const int MaxParsedLineBytes = 8 * 1024 * 1024;
    internal const int MaxCachedFiles = 64;
    private const int MaxCachedMetas = 4096;
    private const int MaxCachedIds = 256;
    private const int MaxCachedWorktrees = 32;

    /// <summary>
    /// How far back, by last write time, an unpinned search looks for candidate rollouts.
    /// </summary>
    internal static readonly TimeSpan LocateHorizon = TimeSpan.FromDays(30);

    /// <summary>
    /// A wall-clock backstop behind <see cref="LocateHorizon"/>. The horizon bounds what the walk
    /// may decode; this bounds how long it may take. Reaching it places nothing.
    /// </summary>
    internal static readonly TimeSpan LocateBudget = TimeSpan.FromMilliseconds(750);

    internal static readonly TimeSpan ChildRescanInterval = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan IdMissRetryInterval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan LocateCacheLifetime = TimeSpan.FromSeconds(15);

    internal long MaxScanBytes { get; init; } = DefaultMaxScanBytes;

    private readonly string? _home;
    private readonly Func<DateTime> _utcNow;

    private const string RolloutPrefix = "rollout-";
    private readonly object _gate = new();
    private readonly Dictionary<string, RolloutFile> _files = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CodexSessionLocator.CodexSessionMeta> _metas = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IdLookup> _ids = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LocateResult> _worktrees = new(StringComparer.Ordinal);
    private long _useClock;

    public CodexRolloutUsageReader() => _utcNow = () => DateTime.UtcNow;

    internal CodexRolloutUsageReader(string? home, Func<DateTime>? utcNow = null) {
        _home = home;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public string HarnessKind => "codex";

    public Task<ZensavexAppService.HarnessSessionUsage?> ReadAsync(
        ZensavexAppService.HarnessUsageQuery query,
        CancellationToken cancellationToken = default) {
        if (query is null) {
            return Task.FromResult<ZensavexAppService.HarnessSessionUsage?>(null);
        }

        // The file walks are synchronous, so they run on the thread pool to keep the caller's
        // thread free.
        return Task.Run(() => Read(query, cancellationToken), cancellationToken);
    }

    private ZensavexAppService.HarnessSessionUsage? Read(
        ZensavexAppService.HarnessUsageQuery query,
        CancellationToken ct) {
        try {
            var home = _home ?? CodexPaths.Home;

            string? rootPath;
            if (query.SourcePath is { Length: > 0 } pinnedPath) {
                // A pinned path that is not named like a rollout is refused before any file
                // access.
                if (!Path.GetFileName(pinnedPath).StartsWith(RolloutPrefix, StringComparison.Ordinal)) {
                    return null;
                }

                if (!File.Exists(pinnedPath)) {
                    // A pinned file that does not exist yet pends under the id in hand, or the
                    // id its file name carries.
                    return PendingFor(pinnedPath, query.SessionId);
                }

                rootPath = ResolveRoot(home, pinnedPath);
            } else if (query.SessionId is { Length: > 0 } id) {
                var found = FindRolloutById(home, id);
                rootPath = found is not null ? ResolveRoot(home, found) : null;
            } else {
                rootPath = Locate(home, query.WorktreePath, query.ExcludedIds, ct);
            }

            return rootPath is null ? null : ReadTree(home, rootPath, ct);
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception) {
            // A vanished directory, a file that moved between the two walks, a drive going away
            // mid-scan — none of them is one of this harness's sessions.
            return null;
        }
    }

    private static ZensavexAppService.HarnessSessionUsage? PendingFor(string pinnedPath, string? sessionId) {
        // An id in the query is used before the one the file name carries. If neither is
        // available, nothing is reported, not even a pending result.
        string? id = sessionId is { Length: > 0 } ? sessionId : CodexSessionLocator.SessionIdFromFileName(pinnedPath);
        return id is not null
            ? new ZensavexAppService.HarnessSessionUsage(
                "codex",
                id,
                pinnedPath,
                null,
                null,
                null,
                null,
                ZensavexAppService.ClaudeTokenTotals.Zero,
                ZensavexAppService.ClaudeTokenTotals.Zero,
                0,
                0L,
                null,
                false,
                Array.Empty<ZensavexAppService.HarnessRateWindow>(),
                null,
                null,
                null,
                true)
            : null;
    }

    /// <summary>
    /// Follows the hop from a rollout that continues another thread to that thread's rollout; a
    /// rollout that continues nothing is its own root.
    /// </summary>
    private string? ResolveRoot(string home, string path) {
        var meta = GetMeta(path);
        if (meta is null) {
            return path;
        }

        var ownId = OwnId(meta, path);
        // A rollout whose session id names a different thread continues that thread, and its usage
        // is read from that thread's rollout. If that rollout cannot be found, the result is null
        // rather than this file.
        if (meta.SessionId is { Length: > 0 } continuedId
            && ownId is not null && !string.Equals(continuedId, ownId, StringComparison.OrdinalIgnoreCase)) {
            return FindRolloutById(home, continuedId);
        }

        return path;
    }

    private ZensavexAppService.HarnessSessionUsage? ReadTree(string home, string rootPath, CancellationToken ct) {
        RolloutFile rootEntry = GetFile(rootPath);
        RolloutFacts rootFacts;
        CodexSessionLocator.CodexSessionMeta? rootMeta;
        string rootId;
        List<string> children;
        // The root's refresh and its child list are taken under the file's own gate, so two
        // readers never scan the same RolloutFile at once. Children are then read one gate at a
        // time.
        lock (rootEntry.Gate) {
            Refresh(rootEntry, readBaseline: true, skipStaleTail: false, ct);
            rootFacts = rootEntry.Facts;
            rootMeta = rootEntry.Meta;

            // The metadata's session id is preferred over the file name. For a continued thread,
            // ResolveRoot has already moved to the thread being continued.
            var resolvedId = rootMeta?.SessionId ?? CodexSessionLocator.SessionIdFromFileName(rootPath);
            if (resolvedId is null) {
                return null;
            }
            rootId = resolvedId;
            children = Children(home, rootEntry, rootId, ct);
        }

        ZensavexAppService.ClaudeTokenTotals totals = ZensavexAppService.ClaudeTokenTotals.Zero;
        TokenCountInfo? rootInfo = rootFacts.Info;
        // Reasoning starts from the root's own total, and each child adds only the reasoning it
        // did beyond its baseline.
        long reasoning = rootInfo?.Total.Reasoning ?? 0;
        RateSnapshot? freshestLimits = rootFacts.Limits;
        DateTime? latestRecordAt = rootFacts.LastRecordUtc ?? SafeLastWriteUtc(rootPath);

        foreach (var childPath in children) {
            ct.ThrowIfCancellationRequested();
            RolloutFile childEntry = GetFile(childPath);
            RolloutFacts childFacts;
            TokenUsage? baseline;
            lock (childEntry.Gate) {
                Refresh(childEntry, readBaseline: false, skipStaleTail: true, ct);
                childFacts = childEntry.Facts;
                baseline = childEntry.Baseline == BaselineState.Known ? childEntry.BaselineUsage : null;
            }

            // A child without a known baseline contributes nothing to the sum. Its limits and
            // timestamp still count below.
            if (childFacts.Info is { } childInfo && baseline is { } baselineValue) {
                // Clamped per term, so a total that fell below its baseline adds nothing rather
                // than subtracting from the sum below.
                TokenUsage delta = childInfo.Total.ClampedMinus(baselineValue);
                totals += delta.ToTotals();
                reasoning += delta.Reasoning;
            }

            // A snapshot without a time loses to one that has a time, because both are compared as
            // DateTime.MinValue when absent.
            freshestLimits = Fresher(freshestLimits, childFacts.Limits);
            if (childFacts.LastRecordUtc is { } at && (latestRecordAt is null || at > latestRecordAt)) {
                latestRecordAt = at;
            }
        }

        var model = rootFacts.SettingsModel ?? rootFacts.TurnModel;
        var effort = rootFacts.SettingsEffort ?? rootFacts.TurnEffort;

        return new ZensavexAppService.HarnessSessionUsage(
            "codex",
            rootId,
            rootPath,
            model,
            effort,
            rootFacts.Info?.ContextTokens,
            rootFacts.Info?.ContextWindow,
            rootInfo?.Total.ToTotals() ?? ZensavexAppService.ClaudeTokenTotals.Zero,
            totals,
            children.Count,
            reasoning,
            null,
            false,
            freshestLimits?.Windows ?? Array.Empty<ZensavexAppService.HarnessRateWindow>(),
            freshestLimits?.AtUtc,
            rootMeta?.Timestamp,
            latestRecordAt,
            rootInfo is null && model is null && effort is null);
    }

    private static RateSnapshot? Fresher(RateSnapshot? a, RateSnapshot? b) {
        if (a is null) {
            return b;
        }
        if (b is null) {
            return a;
        }

        return (b.AtUtc ?? DateTime.MinValue) > (a.AtUtc ?? DateTime.MinValue) ? b : a;
    }

    private static DateTime? SafeLastWriteUtc(string path) {
        try {
            return File.GetLastWriteTimeUtc(path);
        } catch (Exception) {
            return null;
        }
    }

    // ------------------------------------------------------------------ children

    /// <summary>
    /// The rollouts this thread spawned. Walked from the day directories around the root's own
    /// date and the `archived_sessions` directory — never from the whole sessions tree. Files
    /// named by a `<c>rollout-yyyy-MM-ddTHH-mm-ss</c>` stamp sort chronologically as plain text, so
    /// rollouts from before the root began are skipped by name and never opened.
    /// </summary>
    /// <remarks>
    /// A child names this thread as its session id while its own id differs, and is counted
    /// under that condition only.
    /// </remarks>
    private List<string> Children(string home, RolloutFile root, string rootId, CancellationToken ct) {
        DateTime now = _utcNow();
        // The now >= scanned check makes a clock that stepped backwards trigger a rescan instead
        // of trusting a stamp from the future.
        if (root.ChildrenScannedAtUtc is { } scanned
            && now >= scanned && now - scanned < ChildRescanInterval) {
            return root.Children;
        }

        var fresh = new List<string>();
        FileNameStamp? rootStart = FileNameStart(root.Path);

        string sessionsRoot = CodexPaths.SessionsRoot(home);
        var directories = new List<string>();
        if (rootStart is { } rootStamp) {
            // A rollout stamped near midnight can file into a neighbouring day's directory, so the
            // walk runs from the day before the root's stamp through today, bounded by
            // MaxChildScanDays.
            DateOnly today = DateOnly.FromDateTime(now.ToLocalTime());
            // When the clock reads earlier than the root's stamp, the walk still reaches the
            // root's own day. For a root stamped 2024-03-10 and a today of 2024-03-12, the walk
            // covers the 9th through the 12th, which is four directories.
            DateOnly last = today > rootStamp.LocalDate ? today : rootStamp.LocalDate;
            // At most MaxChildScanDays directories are listed, so a root whose stamp is years old
            // cannot make every refresh list hundreds of days.
            for (
                (DateOnly day, int count) = (rootStamp.LocalDate.AddDays(-1), 0);
                day <= last && count < MaxChildScanDays;
                day = day.AddDays(1), count++) {
                directories.Add(Path.Combine(
                    sessionsRoot,
                    day.Year.ToString("D4", CultureInfo.InvariantCulture),
                    day.Month.ToString("D2", CultureInfo.InvariantCulture),
                    day.Day.ToString("D2", CultureInfo.InvariantCulture)));
            }
        } else {
            string? rootDirectory = Path.GetDirectoryName(root.Path);
            if (rootDirectory is not null) {
                directories.Add(rootDirectory);
            }
        }

        string archived = ArchivedRoot(home);
        if (IsUnder(root.Path, archived)) {
            directories.Add(archived);
        }

        foreach (var directory in directories) {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(directory)) {
                continue;
            }

            IEnumerable<string> files;
            try {
                files = Directory.EnumerateFiles(directory, RolloutPrefix + "*.jsonl", SearchOption.TopDirectoryOnly)
                    .ToList();
            } catch (Exception) {
                continue;
            }

            foreach (var path in files) {
                if (string.Equals(path, root.Path, StringComparison.Ordinal)) {
                    continue;
                }

                if (rootStart is { } start) {
                    FileNameStamp? stamp = FileNameStart(path);
                    // The stamp compares as ordinal text. For example, "2024-03-01T09-15-00" sorts
                    // before "2024-03-01T10-00-00", so a rollout named before the root began is
                    // skipped without being opened. A file with no parsable stamp is skipped too
                    // whenever the root has one.
                    if (stamp is not { } stampValue || string.CompareOrdinal(stampValue.Text, start.Text) < 0) {
                        continue;
                    }
                }

                CodexSessionLocator.CodexSessionMeta? meta = GetMeta(path);
                if (meta is null) {
                    continue;
                }

                string? ownId = OwnId(meta, path);
                if (ownId is null) {
                    continue;
                }

                // A spawned child carries the root's id as its session id but has its own id. A
                // resumed copy of the root has the same id in both fields, so it is not counted as
                // a child.
                bool spawned = string.Equals(meta.SessionId, rootId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(ownId, rootId, StringComparison.OrdinalIgnoreCase);
                if (!spawned) {
                    continue;
                }

                fresh.Add(path);
            }
        }

        // Sorted so the children come out in the same order on every scan. The sum does not depend
        // on order, but the cached list stays stable.
        fresh.Sort(StringComparer.Ordinal);
        root.Children = fresh;
        root.ChildrenScannedAtUtc = now;
        return fresh;
    }

    // ------------------------------------------------------------------ file scanning

    /// <summary>
    /// Walks the file from its end for the latest <c>token_count</c> and the settings that were live
    /// with it. Both are records this harness overwrites rather than accumulates, so nothing further
    /// back is readable state — the walk stops at the first hit of each.
    ///
    /// <para>
    /// <paramref name="consumed"/> is the offset just past the file's last newline — where the
    /// unterminated tail, if any, begins — or <paramref name="floor"/> when the walk met no newline.
    /// </para>
    /// </summary>
    private RolloutFacts ScanBackward(
        LineWindow window,
        long length,
        long floor,
        RolloutFacts old,
        bool needTurnContext,
        out long consumed,
        CancellationToken ct) {
        TokenCountInfo? info = null;
        RateSnapshot? limits = null;
        string? turnModel = null;
        string? turnEffort = null;
        string? settingsModel = null;
        string? settingsEffort = null;
        bool turnFound = false;
        bool newestSeen = false;
        DateTime? newest = null;

        BackwardScanResult result = ScanLinesBackward(window, length, floor, MaxScanBytes, (start, end) => {
            var prefix = window.Slice(start, (int)Math.Min(PrefixBytes, end - start));
            // Only the first visit sets the newest timestamp. An older record with a timestamp
            // never replaces it, even when the newest line has none.
            if (!newestSeen) {
                // The walk's first line is the newest record in the file.
                newestSeen = true;
                newest = TimestampOf(prefix);
            }

            LineKind kind = Classify(prefix);
            switch (kind) {
                // The same record carries both info and limits. A record missing one keeps the
                // walk looking further back for it, and ??= keeps the newer of each.
                case LineKind.TokenCount when info is null || limits is null: {
                        if (ReadRecord(window, start, end) is { } body
                            && ParseTokenCount(body) is { } token) {
                            info ??= token.Info;
                            limits ??= token.Limits;
                        }

                        break;
                    }
                case LineKind.TurnContext when !turnFound: {
                        if (ReadRecord(window, start, end) is { } body
                            && ParseTurnContext(body) is var (m, e)) {
                            turnModel = m;
                            turnEffort = e;
                            turnFound = true;
                        }

                        break;
                    }
                // Settings are collected only until a turn context is found. Going backward, the
                // first turn context marks the point where older settings were superseded.
                case LineKind.ThreadSettings when !turnFound: {
                        if (ReadRecord(window, start, end) is { } body
                            && ParseThreadSettings(body) is var (m, e)) {
                            settingsModel ??= m;
                            settingsEffort ??= e;
                        }

                        break;
                    }
            }

            // Stop once a figure is in hand and, when the caller needs it, the turn context too.
            // Settings alone never stop the walk.
            return info is not null && (turnFound || !needTurnContext);
        }, out consumed, ct);

        var facts = new RolloutFacts {
            // A scan that reached the floor without a new figure found nothing newer than what is
            // already held, so the old figure stands.
            Info = info ?? (result == BackwardScanResult.ReachedFloor ? old.Info : null),
            Limits = limits ?? old.Limits,
            LastRecordUtc = newest ?? old.LastRecordUtc,
        };

        // A turn context found in this pass outranks everything held before it. Only settings seen
        // after it, which are visited first going backward, are kept alongside it.
        if (turnFound) {
            facts.TurnModel = turnModel;
            facts.TurnEffort = turnEffort;
            facts.SettingsModel = settingsModel;
            facts.SettingsEffort = settingsEffort;
        } else if (result == BackwardScanResult.ReachedFloor) {
            facts.TurnModel = old.TurnModel;
            facts.TurnEffort = old.TurnEffort;
            facts.SettingsModel = settingsModel ?? old.SettingsModel;
            facts.SettingsEffort = settingsEffort ?? old.SettingsEffort;
        } else {
            facts.SettingsModel = settingsModel;
            facts.SettingsEffort = settingsEffort;
        }

        return facts;
    }

    /// <summary>
    /// Walks everything past <paramref name="from"/> once, forward, folding each record into
    /// <paramref name="facts"/> last-wins, and returns the offset it reached.
    /// </summary>
    private static long ScanForward(
        LineWindow window,
        long from,
        long length,
        RolloutFacts facts,
        CancellationToken ct) {
        long lastStart = -1;
        long lastEnd = -1;

        // A record that fails to parse is skipped rather than stopping the walk.
        long forwardEnd = ScanLinesForward(window, from, length, (start, end) => {
            lastStart = start;
            lastEnd = end;

            switch (Classify(window.Slice(start, (int)Math.Min(PrefixBytes, end - start)))) {
                case LineKind.TokenCount:
                    if (ReadRecord(window, start, end) is { } body && ParseTokenCount(body) is { } token) {
                        facts.Info = token.Info ?? facts.Info;
                        facts.Limits = token.Limits ?? facts.Limits;
                    }

                    break;
                case LineKind.TurnContext:
                    if (ReadRecord(window, start, end) is { } turnBody && ParseTurnContext(turnBody) is var (model, effort)) {
                        facts.TurnModel = model;
                        facts.TurnEffort = effort;
                        // A new turn context supersedes any thread settings applied before it.
                        facts.SettingsModel = null;
                        facts.SettingsEffort = null;
                    }

                    break;
                case LineKind.ThreadSettings:
                    if (ReadRecord(window, start, end) is { } settingsBody
                        && ParseThreadSettings(settingsBody) is var (settingsModel, settingsEffort)) {
                        facts.SettingsModel = settingsModel ?? facts.SettingsModel;
                        facts.SettingsEffort = settingsEffort ?? facts.SettingsEffort;
                    }

                    break;
            }

            return false;
        }, ct);

        if (lastStart >= 0) {
            facts.LastRecordUtc = TimestampOf(window.Slice(lastStart, (int)Math.Min(PrefixBytes, lastEnd - lastStart))) ?? facts.LastRecordUtc;
        }

        return forwardEnd;
    }

    /// <summary>
    /// A spawned child's file starts with history handed over from its parent, ending at a marker
    /// record (a <c>turn_context</c> for a plain spawn, the inter-agent metadata for a fork). A
    /// child's own consumption is therefore its tokens beyond what that head already carried.
    ///
    /// <para>
    /// "Beyond" means beyond the head's LAST reported total, not its maximum: the persisted
    /// `<c>total_token_usage</c>` can move backward, and a max-anchored baseline would then
    /// misattribute the parent's spend to the child.
    /// </para>
    /// </summary>
    private void RefreshBaseline(RolloutFile file, LineWindow window, long length, CancellationToken ct) {
        if (file.Baseline != BaselineState.Pending) {
            return;
        }

        // A head that already runs past the scan cap cannot be measured within budget, so the
        // baseline is given up for good rather than rescanned on every refresh.
        if (file.HeadOffset >= MaxScanBytes) {
            file.Baseline = BaselineState.Unavailable;
            return;
        }

        bool forked = file.Meta?.ForkedFromId is { Length: > 0 };
        LineKind marker = forked ? LineKind.InterAgent : LineKind.TurnContext;
        TokenUsage? lastTotal = file.HeadLastTotal;
        bool found = false;
        // The head pass shares the cap with the backward scan. When the cap cuts the pass short
        // and no marker was found, the baseline becomes Unavailable. When the file is simply not
        // fully written yet, it stays Pending and resumes from HeadOffset next time.
        long scannedTo = Math.Min(length, MaxScanBytes);

        long headEnd = ScanLinesForward(window, file.HeadOffset, scannedTo, (start, end) => {
            switch (Classify(window.Slice(start, (int)Math.Min(PrefixBytes, end - start)))) {
                case LineKind.TokenCount:
                    if (ReadRecord(window, start, end) is { } body
                        && ParseTokenCount(body) is { Info: { } info }) {
                        // The last figure before the marker is the one the child inherited.
                        lastTotal = info.Total;
                    }
                    break;
                // The prefix match alone is not trusted here. The marker counts only when the
                // record's top-level type says so, because a nested value could carry the same
                // text.
                case var kind when kind == marker:
                    if (ReadRecord(window, start, end) is { } markerBody && IsRecordOfType(markerBody, kind)) {
                        found = true;
                        return true;
                    }
                    break;
            }
            return false;
        }, ct);

        // Saving the cursor and the last total lets a pass that has not reached the marker
        // continue from there later, without losing the figure seen so far.
        file.HeadOffset = headEnd;
        file.HeadLastTotal = lastTotal;

        if (found) {
            // A fork with no token_count before its marker has no inherited figure to subtract.
            // Counting it from zero would charge the parent's history to the child, so it gets no
            // baseline. A plain spawn with no prior figure inherited nothing, and zero is correct
            // for it.
            if (forked && lastTotal is null) {
                file.Baseline = BaselineState.Unavailable;
            } else {
                file.Baseline = BaselineState.Known;
                file.BaselineUsage = lastTotal ?? TokenUsage.Zero;
            }
        } else if (scannedTo < length) {
            file.Baseline = BaselineState.Unavailable;
        }
    }

    /// <summary>
    /// Walks a file's lines from its end toward <paramref name="floor"/>, handing each to
    /// <paramref name="visit"/> with its byte span (newline excluded) until visit says it learned
    /// what it came for. <paramref name="consumed"/> is the offset just past the last newline met,
    /// or <paramref name="floor"/> when none was.
    /// </summary>
    private static BackwardScanResult ScanLinesBackward(
        LineWindow window,
        long length,
        long floor,
        long maxBytes,
        Func<long, long, bool> visit,
        out long consumed,
        CancellationToken ct) {
        consumed = floor;
        // A record's body is never read here — a rate-limit snapshot is a kilobyte, but a message
        // carrying an image is megabytes of it, and "most recent state" is always near the end.
        long lineEnd = -1;
        long position = length;
        long read = 0;

        while (position > floor) {
            ct.ThrowIfCancellationRequested();
            // The cap is checked before each chunk, so up to maxBytes, a multiple of ChunkBytes,
            // is read before the scan reports Capped.
            if (read >= maxBytes) {
                return BackwardScanResult.Capped;
            }

            int count = (int)Math.Min(ChunkBytes, position - floor);
            long chunkStart = position - count;

            // The window's chunk buffer is rented once per walk rather than allocated here. Each
            // load overwrites the previous one, and every callee either copies out what it keeps
            // or finishes inside the visit that received the span.
            if (window.Load(chunkStart, count) < count) {
                throw new IOException("The rollout shrank while it was being read.");
            }

            read += count;
            int searchEnd = count;
            while (searchEnd > 0) {
                int newline = window.Loaded[..searchEnd].LastIndexOf((byte)'\n');
                if (newline < 0) {
                    break;
                }

                // The buffer is searched right to left for newlines. The first newline met closes
                // the open tail, and every later one ends the line that follows it.
                long start = chunkStart + newline;
                // The first newline found bounds the unterminated tail, which may still be
                // mid-write. Everything after it is left for the next pass, and consumed marks
                // where that tail starts.
                if (lineEnd < 0) {
                    // The open tail line is handed back for the next pass to continue from, so it
                    // is never framed here.
                    consumed = start + 1;
                } else if (lineEnd > start + 1 && visit(start + 1, lineEnd)) {
                    return BackwardScanResult.Stopped;
                }

                lineEnd = start;
                searchEnd = newline;
            }

            position = chunkStart;
        }

        // The line that begins exactly at the floor has no newline before it inside the range, so
        // it is framed here after the loop. It is framed only if it is not empty.
        if (lineEnd > floor && visit(floor, lineEnd)) {
            return BackwardScanResult.Stopped;
        }

        return BackwardScanResult.ReachedFloor;
    }

    /// <summary>
    /// The forward mirror of <see cref="ScanLinesBackward"/>. This frames all of
    /// [<paramref name="from"/>, <paramref name="to"/>), and the unterminated tail — a record whose
    /// newline has not flushed yet — is never a span: the return value is where it starts, for the
    /// next pass to continue from.
    /// </summary>
    private static long ScanLinesForward(
        LineWindow window,
        long from,
        long to,
        Func<long, long, bool> visit,
        CancellationToken ct) {
        long lineStart = from;
        long position = from;

        while (position < to) {
            ct.ThrowIfCancellationRequested();
            int count = (int)Math.Min(ChunkBytes, to - position);

            int read = window.Load(position, count);
            // A read that returns nothing ends the walk at the current lineStart rather than
            // looping forever.
            if (read <= 0) {
                break;
            }

            int offset = 0;
            while (offset < read) {
                int newline = window.Loaded[offset..].IndexOf((byte)'\n');
                if (newline < 0) {
                    break;
                }

                long end = position + offset + newline;
                // A newline at lineStart is an empty line and is skipped. lineStart still advances
                // past it.
                bool stop = end > lineStart && visit(lineStart, end);
                lineStart = end + 1;
                if (stop) {
                    // On a stop, the returned offset is just past the line that stopped the walk.
                    // For the head pass this places the cursor after the marker.
                    return lineStart;
                }

                offset += newline + 1;
            }

            // A chunk with no newline advances position but not lineStart. A record longer than
            // one chunk is framed once its newline arrives in a later chunk.
            position += read;
        }

        return lineStart;
    }

    /// <summary>
    /// One record through the same cap the walks apply: past it the record could not be a cheap
    /// metadata one, and it is not decoded.
    /// </summary>
    private static byte[]? ReadRecord(LineWindow window, long start, long end) {
        long span = end - start;
        // An empty span, or one over MaxForwardBytes, returns null. Callers treat that the same as
        // a record that failed to parse.
        if (span <= 0 || span > MaxForwardBytes) {
            return null;
        }

        // The window's bytes are overwritten as the walk advances, and the record lives past that.
        return window.Slice(start, (int)(end - start)).ToArray();
    }

    private static LineKind Classify(ReadOnlySpan<byte> prefix) =>
        prefix.IndexOf(TokenCountMarker) is >= 0 ? LineKind.TokenCount
            : prefix.IndexOf(TurnContextMarker) is >= 0 ? LineKind.TurnContext
            : prefix.IndexOf(ThreadSettingsMarker) is >= 0 ? LineKind.ThreadSettings
            : prefix.IndexOf(InterAgentMarker) is >= 0 ? LineKind.InterAgent
            : LineKind.Other;

    private static DateTime? TimestampOf(ReadOnlySpan<byte> prefix) {
        ReadOnlySpan<byte> key = TimestampKey;
        int at = prefix.IndexOf(key);
        if (at < 0) {
            return null;
        }

        ReadOnlySpan<byte> tail = prefix[(at + key.Length)..];
        int close = tail.IndexOf((byte)'"');
        if (close <= 0) {
            return null;
        }

        // Only a timestamp that sits whole inside the first PrefixBytes is read. A closing quote
        // cut off by the prefix yields null, and so does an empty value.
        return ParseUtc(Encoding.UTF8.GetString(tail[..close]));
    }

    private static DateTime? ParseUtc(string? raw) {
        // A value without an offset is taken as UTC, and one with an offset is converted to UTC.
        return raw is not null
            && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime when)
            ? when
            : null;
    }

    private static JsonDocument? ParseJson(byte[] line) {
        try {
            // A line that is valid JSON but not an object is rejected, and its document is
            // disposed before returning.
            var document = JsonDocument.Parse(line);
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                document.Dispose();
                return null;
            }

            return document;
        } catch (JsonException) {
            return null;
        }
    }

    private static TokenCountRecord? ParseTokenCount(byte[] line) {
        using var document = ParseJson(line);
        if (document is null || !TryEventPayload(document.RootElement, "token_count", out JsonElement payload)) {
            return null;
        }

        TokenCountInfo? info = null;
        if (payload.TryGetProperty("info", out JsonElement infoElement) && infoElement.ValueKind == JsonValueKind.Object
            && infoElement.TryGetProperty("total_token_usage", out JsonElement usage) && usage.ValueKind == JsonValueKind.Object) {
            long? context = infoElement.TryGetProperty("last_token_usage", out JsonElement last) && last.ValueKind == JsonValueKind.Object
                ? Int64(last, "total_tokens") : null;
            info = new TokenCountInfo(
                new TokenUsage(
                    Int64(usage, "input_tokens") ?? 0,
                    Int64(usage, "cached_input_tokens") ?? 0,
                    Int64(usage, "cache_write_input_tokens") ?? 0,
                    Int64(usage, "output_tokens") ?? 0,
                    Int64(usage, "reasoning_output_tokens") ?? 0),
                context,
                Int64(infoElement, "model_context_window"));
        }

        RateSnapshot? limits = null;
        if (payload.TryGetProperty("rate_limits", out JsonElement rateLimits)
            && rateLimits.ValueKind == JsonValueKind.Object) {
            // A snapshot that names a limit other than the agent's own is another account's figure.
            string? limitId = rateLimits.TryGetProperty("limit_id", out JsonElement id) && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null;
            // A snapshot with no limit_id is treated as the agent's own.
            if (limitId is null || string.Equals(limitId, "codex", StringComparison.Ordinal)) {
                var windows = new List<ZensavexAppService.HarnessRateWindow>(2);
                foreach (var slot in WindowSlots) {
                    if (rateLimits.TryGetProperty(slot, out JsonElement window)) {
                        var parsed = ParseWindow(window);
                        if (parsed is not null) {
                            windows.Add(parsed);
                        }
                    }
                }

                // The snapshot time is the record's top-level timestamp, which is what Fresher
                // compares between root and children.
                limits = new RateSnapshot(ParseUtc(String(document.RootElement, "timestamp")), windows);
            }
        }

        return new TokenCountRecord(info, limits);
    }

    private static ZensavexAppService.HarnessRateWindow? ParseWindow(JsonElement window) {
        if (window.ValueKind != JsonValueKind.Object
            || Double(window, "window_minutes") is not { } minutes
            || Double(window, "used_percent") is not { } percent) {
            return null;
        }

        DateTimeOffset? resetsAt = null;
        if (Double(window, "resets_at") is { } epoch) {
            try {
                // resets_at is read as Unix seconds, and any fraction is dropped by the cast.
                resetsAt = DateTimeOffset.FromUnixTimeSeconds((long)epoch);
            } catch (ArgumentOutOfRangeException) {
                // Not a timestamp this harness could have meant; the percentage is what counts.
            }
        }

        // window_minutes is truncated to whole minutes by the cast.
        return new ZensavexAppService.HarnessRateWindow((int)minutes, percent, resetsAt);
    }

    private static (string? Model, string? Effort)? ParseTurnContext(byte[] line) {
        using var document = ParseJson(line);
        return document is not null && String(document.RootElement, "type") == "turn_context"
            && document.RootElement.TryGetProperty("payload", out JsonElement payload)
            && payload.ValueKind == JsonValueKind.Object
            ? (String(payload, "model"), String(payload, "effort"))
            : null;
    }

    /// <summary>
    /// Reads the model and reasoning effort from a <c>thread_settings_applied</c> event.
    /// </summary>
    private static (string? Model, string? Effort)? ParseThreadSettings(byte[] line) {
        using var document = ParseJson(line);
        return document is not null && TryEventPayload(document.RootElement, "thread_settings_applied", out JsonElement payload)
            && payload.TryGetProperty("thread_settings", out JsonElement settings)
            && settings.ValueKind == JsonValueKind.Object
            ? (String(settings, "model"), String(settings, "reasoning_effort"))
            : null;
    }

    /// <summary>
    /// A record named by its top-level `<c>type</c>` rather than by its prefix, which a nested
    /// value of the same type could also match.
    /// </summary>
    private static bool IsRecordOfType(byte[] line, LineKind kind) {
        using var document = ParseJson(line);
        return document is not null
            && String(document.RootElement, "type") == kind switch {
                LineKind.TurnContext => "turn_context",
                LineKind.InterAgent => "inter_agent_communication_metadata",
                _ => null
            };
    }

    private static bool TryEventPayload(JsonElement root, string eventType, out JsonElement payload) {
        payload = default;
        return String(root, "type") == "event_msg"
            && root.TryGetProperty("payload", out payload)
            && payload.ValueKind == JsonValueKind.Object
            && String(payload, "type") == eventType;
    }

    private static string? String(JsonElement obj, string name) {
        return obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }

    private static long? Int64(JsonElement obj, string name) {
        if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number) {
            return null;
        }

        if (value.TryGetInt64(out long integer)) {
            return integer;
        }

        // An integral value too large for Int64, or written with a fraction, is truncated through
        // double. A non-finite value counts as absent.
        return value.TryGetDouble(out double real) && double.IsFinite(real) ? (long)real : null;
    }

    private static double? Double(JsonElement obj, string name) {
        return obj.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out double real)
            && double.IsFinite(real)
            ? real : null;
    }

    // ------------------------------------------------------------------ transcript locator

    /// <summary>
    /// Finds a thread's rollout by the id their file names carry. A query for an id nothing holds
    /// comes back null and is retried on a clock, since a session being watched may be created
    /// a moment after the first ask.
    /// </summary>
    private string? FindRolloutById(string home, string id) {
        // Only a GUID is looked up. Formatting it as "D" makes braces or upper case in the query
        // hit the same cache entry and the same file-name pattern.
        if (!Guid.TryParse(id, out Guid guid)) {
            return null;
        }
        string needle = guid.ToString("D");

        DateTime now = _utcNow();
        IdLookup? cached;
        lock (_gate) {
            _ = _ids.TryGetValue(needle, out cached);
        }

        if (cached is not null) {
            if (cached.Path is { } known) {
                if (File.Exists(known)) {
                    return known;
                }
                // A remembered path that is gone may have moved to the archive; search again.
            } else if (now >= cached.CheckedAtUtc && now - cached.CheckedAtUtc < IdMissRetryInterval) {
                return null;
            }
        }

        string? path = null;
        // Live sessions are searched before the archive, so a live copy wins over an archived one.
        // Within one root, the most recently written match wins.
        foreach (var root in new[] { CodexPaths.SessionsRoot(home), ArchivedRoot(home) }) {
            if (!Directory.Exists(root)) {
                continue;
            }

            try {
                path = Directory.EnumerateFiles(root, $"{RolloutPrefix}*-{needle}.jsonl", SearchOption.AllDirectories)
                    .OrderByDescending(SafeLastWriteUtc)
                    .FirstOrDefault();
            } catch (Exception) {
                path = null;
            }

            if (path is not null) {
                break;
            }
        }

        lock (_gate) {
            // The cache is cleared wholesale when full rather than evicted entry by entry.
            // Replacing a key that is already present never clears it.
            if (_ids.Count >= MaxCachedIds && !_ids.ContainsKey(needle)) {
                _ids.Clear();
            }
            _ids[needle] = new IdLookup(path, now);
        }

        return path;
    }

    /// <summary>
    /// Finds the rollout an unpinned query means: a root thread launched from the CLI at the
    /// worktree's root, whose id the caller has not excluded.
    /// </summary>
    private string? Locate(
        string home,
        string? worktreePath,
        IReadOnlyCollection<string>? excludedIds,
        CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(worktreePath)) {
            return null;
        }

        string key = ZensavexAppService.WorkspacePathMatcher.Normalize(worktreePath);
        DateTime now = _utcNow();
        LocateResult? cached;
        lock (_gate) {
            // A cached result from the future, after a clock step back, is treated as expired.
            if (!_worktrees.TryGetValue(key, out cached)
                || now < cached.BuiltAtUtc
                || now - cached.BuiltAtUtc >= LocateCacheLifetime) {
                cached = null;
            }
        }

        // Building runs outside the lock: two overlapping builds are better than holding the
        // reader's one lock across the directory walk.
        if (cached is null) {
            cached = new LocateResult(RankCandidates(home, worktreePath, ct), now);
            lock (_gate) {
                if (_worktrees.Count >= MaxCachedWorktrees && !_worktrees.ContainsKey(key)) {
                    _worktrees.Clear();
                }
                _worktrees[key] = cached;
            }
        }

        foreach (var (path, candidateId) in cached.Candidates) {
            // Exclusion is applied to the cached ranking on every call, so one build serves
            // callers that exclude different ids.
            if (excludedIds is not null && excludedIds.Contains(candidateId, StringComparer.OrdinalIgnoreCase)) {
                continue;
            }
            if (!File.Exists(path)) {
                // Files can move between build and read; fall to the next candidate.
                continue;
            }
            return path;
        }

        return null;
    }

    private List<(string Path, string SessionId)> RankCandidates(
        string home,
        string? worktreePath,
        CancellationToken ct) {
        var hits = new List<(string, string)>();
        string sessionsRoot = CodexPaths.SessionsRoot(home);
        if (!Directory.Exists(sessionsRoot)) {
            return hits;
        }

        var files = new List<FileInfo>();
        foreach (var directory in CodexSessionLocator.EnumerateDayDirectories(sessionsRoot)) {
            ct.ThrowIfCancellationRequested();
            try {
                files.AddRange(new DirectoryInfo(directory).EnumerateFiles(RolloutPrefix + "*.jsonl", SearchOption.TopDirectoryOnly));
            } catch (Exception) {
                // A directory this process cannot open must not abort the whole search.
            }
        }

        // Newest first by last write time, so the horizon check below can stop the walk at the
        // first file older than the horizon. A file whose time cannot be read sorts as
        // DateTime.MinValue, lands last, and is cut by that check.
        files.Sort(static (a, b) => SafeLastWrite(b).CompareTo(SafeLastWrite(a)));
        DateTime horizon = _utcNow() - LocateHorizon;
        var budget = System.Diagnostics.Stopwatch.StartNew();
        int metaReads = 0;
        foreach (var file in files) {
            ct.ThrowIfCancellationRequested();
            // Files are in newest-first order, so the first one older than the horizon ends the
            // walk. Everything after it is older still.
            if (SafeLastWrite(file) < horizon) {
                break;
            }

            CodexSessionLocator.CodexSessionMeta? meta;
            lock (_gate) {
                _metas.TryGetValue(file.FullName, out meta);
            }
            if (meta is null) {
                // Candidates run newest-first. Fresh metadata reads are bounded by count and by
                // wall clock, both checked before the read they would stop.
                if (metaReads++ >= MaxLocateMetaReads) {
                    break;
                }
                if (budget.Elapsed > LocateBudget) {
                    break;
                }

                meta = GetMeta(file.FullName);
            }

            if (meta is null || !IsRootRollout(meta, file.FullName)) {
                continue;
            }
            // Only sessions started from the CLI and run exactly at the worktree root are
            // candidates. A session started in a subdirectory does not match.
            if (!string.Equals(meta.Source, "cli", StringComparison.Ordinal)
                || !RanAtWorkspaceRoot(meta.Cwd, worktreePath)) {
                continue;
            }

            string? id = meta.SessionId ?? CodexSessionLocator.SessionIdFromFileName(file.FullName);
            if (id is null) {
                continue;
            }

            hits.Add((file.FullName, id));
            // The search keeps several candidates, not just the first, so that an excluded or
            // vanished newest one can fall through to the next.
            if (hits.Count >= MaxLocateCandidates) {
                break;
            }
        }

        return hits;
    }

    private static DateTime SafeLastWrite(FileInfo file) {
        try {
            return file.LastWriteTimeUtc;
        } catch (Exception) {
            return DateTime.MinValue;
        }
    }

    private const int MaxLocateCandidates = 8;
    private const int MaxLocateMetaReads = 300;
    private const int MaxChildScanDays = 400;

    private static bool RanAtWorkspaceRoot(string? sessionCwd, string worktreePath) {
        return string.Equals(
            ZensavexAppService.WorkspacePathMatcher.Normalize(sessionCwd),
            ZensavexAppService.WorkspacePathMatcher.Normalize(worktreePath),
            ZensavexAppService.WorkspacePathMatcher.PathComparison);
    }

    private static bool IsRootRollout(CodexSessionLocator.CodexSessionMeta meta, string path) {
        // threadSource is codex's own answer and the durable one.
        if (meta.ThreadSource is { } source) {
            // When thread_source is present it decides on its own. Any value other than "user" is
            // not a root, even when the ids match.
            return string.Equals(source, "user", StringComparison.Ordinal);
        }

        // Rollouts without thread_source: a root's own id is its session id.
        string? ownId = OwnId(meta, path);
        return ownId is not null && string.Equals(ownId, meta.SessionId, StringComparison.OrdinalIgnoreCase);
    }

    private static string? OwnId(CodexSessionLocator.CodexSessionMeta meta, string path) =>
        meta.Id ?? CodexSessionLocator.SessionIdFromFileName(path);

    private static string ArchivedRoot(string home) => Path.Combine(home, "archived_sessions");

    private static bool IsUnder(string path, string directory) {
        return ZensavexAppService.WorkspacePathMatcher.IsWithin(
            ZensavexAppService.WorkspacePathMatcher.Normalize(path),
            directory);
    }

    private static FileNameStamp? FileNameStart(string path) {
        string name = Path.GetFileName(path);
        const string prefix = RolloutPrefix;
        // The 19 characters are the length of the "yyyy-MM-ddTHH-mm-ss" stamp that follows the
        // prefix.
        if (!name.StartsWith(prefix, StringComparison.Ordinal) || name.Length < prefix.Length + 19) {
            return null;
        }

        string stamp = name.Substring(prefix.Length, 19);
        // The date comes from the stamp as written, without any time zone conversion, which
        // matches the local day directories the child scan builds.
        return DateTime.TryParseExact(stamp, "yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
            ? new FileNameStamp(stamp, DateOnly.FromDateTime(value))
            : null;
    }

    // ------------------------------------------------------------------ caches

    /// <summary>
    /// Reads a rollout's session metadata once per path. The cache is cleared when it reaches
    /// its bound.
    /// </summary>
    private CodexSessionLocator.CodexSessionMeta? GetMeta(string path) {
        lock (_gate) {
            if (_metas.TryGetValue(path, out CodexSessionLocator.CodexSessionMeta? hit)) {
                return hit;
            }
        }

        // Outside the lock: a duplicate read between releasing and caching below is the whole
        // price, and no other caller waits on this file read.
        CodexSessionLocator.CodexSessionMeta? meta = CodexSessionLocator.ReadSessionMeta(path);
        // A null result is not cached, so a file whose metadata has not been written yet is read
        // again on the next ask.
        if (meta is not null) {
            lock (_gate) {
                if (_metas.Count >= MaxCachedMetas) {
                    _metas.Clear();
                }
                _metas[path] = meta;
            }
        }
        return meta;
    }

    private RolloutFile GetFile(string path) {
        lock (_gate) {
            if (!_files.TryGetValue(path, out RolloutFile? file)) {
                file = new RolloutFile(path);
                _files[path] = file;
                // The entry just added is excluded from eviction, so a burst of new paths can
                // never evict the file the caller is about to use.
                if (_files.Count > MaxCachedFiles) {
                    RolloutFile? oldest = _files.Values
                        .Where(f => !ReferenceEquals(f, file))
                        .MinBy(f => f.LastUsed);
                    if (oldest is not null) {
                        _files.Remove(oldest.Path);
                    }
                }
            }

            // The use clock is a counter, not a time, so the least-recently-used order survives
            // clock changes. It only ever increases under _gate.
            file.LastUsed = ++_useClock;
            return file;
        }
    }

    /// <summary>
    /// What is remembered about one rollout between reads. Evicted least-recently-used once the
    /// cache passes its bound.
    /// </summary>
    private sealed class RolloutFile(string path) {
        public readonly string Path = path;
        public readonly object Gate = new();
        public long LastUsed;
        public CodexSessionLocator.CodexSessionMeta? Meta;
        public bool Scanned;
        /// <summary>Exclusive end of everything <see cref="Facts"/> reflects.</summary>
        public long Offset;
        public RolloutFacts Facts = RolloutFacts.Empty;

        /// <summary>
        /// The token figure this thread inherited at its start, measured once per life of the file:
        /// it is a property of the head of the file, and <see cref="Offset"/> keeps moving past it
        /// while the file grows. Computed in a forward pass that stops at the handover marker.
        /// </summary>
        public BaselineState Baseline = BaselineState.Pending;
        public TokenUsage BaselineUsage;

        /// <summary>Forward cursor for <see cref="Baseline"/>'s head pass; never past the marker.</summary>
        public long HeadOffset;

        /// <summary>Last token_count seen inside <see cref="Baseline"/>'s head pass.</summary>
        public TokenUsage? HeadLastTotal;

        /// <summary>The rollouts this thread spawned; see <see cref="ChildrenScannedAtUtc"/>.</summary>
        public List<string> Children = new();

        /// <summary>
        /// When <see cref="Children"/> was last walked; a rescan within the rescan interval reuses it.
        /// </summary>
        public DateTime? ChildrenScannedAtUtc;

        /// <summary>Drop the scan's product and the framing, keep the place.</summary>
        public void Reset() {
            // The cache entry object survives a reset, so its Gate and LastUsed stay valid for
            // callers already holding it.
            Meta = null;
            Scanned = false;
            Offset = 0;
            Facts = RolloutFacts.Empty;
            Baseline = BaselineState.Pending;
            BaselineUsage = default;
            HeadOffset = 0;
            HeadLastTotal = null;
            ChildrenScannedAtUtc = null;
        }
    }

    private sealed class RolloutFacts {
        public TokenCountInfo? Info;
        public RateSnapshot? Limits;
        public string? TurnModel;
        public string? TurnEffort;
        public string? SettingsModel;
        public string? SettingsEffort;
        public DateTime? LastRecordUtc;

        public RolloutFacts Clone() => (RolloutFacts)MemberwiseClone();

        public static readonly RolloutFacts Empty = new();
    }

    /// <summary>
    /// `<c>int64</c>`, not `<c>int</c>`: `<c>total_token_usage</c>` is `<c>TokenUsage { i64 }</c>`
    /// serialised to JSON with nothing that narrows it.
    /// </summary>
    private readonly record struct TokenUsage(long Input, long Cached, long CacheWrite, long Output, long Reasoning) {
        public static readonly TokenUsage Zero = default;

        /// <summary>
        /// Each term is clamped on its own. If input fell by 50 while output rose by 20, the delta
        /// is 0 input and 20 output.
        /// </summary>
        public TokenUsage ClampedMinus(TokenUsage other) => new(
            Math.Max(0, Input - other.Input),
            Math.Max(0, Cached - other.Cached),
            Math.Max(0, CacheWrite - other.CacheWrite),
            Math.Max(0, Output - other.Output),
            Math.Max(0, Reasoning - other.Reasoning));

        // Codex's input count includes the cached portion; the totals carry it separately.
        public ZensavexAppService.ClaudeTokenTotals ToTotals() => new(Math.Max(0, Input - Cached), Output, CacheWrite, Cached);
    }

    /// <param name="ContextWindow">
    /// Absent when the record carries no <c>model_context_window</c>.
    /// </param>
    private sealed record TokenCountInfo(
        TokenUsage Total,
        long? ContextTokens,
        long? ContextWindow);

    private sealed record RateSnapshot(DateTime? AtUtc, IReadOnlyList<ZensavexAppService.HarnessRateWindow> Windows);

    /// <summary>
    /// The start stamp a rollout's file name carries and the local day it names. The child scan
    /// walks day directories by this date.
    /// </summary>
    private readonly record struct FileNameStamp(string Text, DateOnly LocalDate);

    /// <summary>How one backward pass over a file ended.</summary>
    private enum BackwardScanResult {
        ReachedFloor,
        Stopped,
        Capped,
    }

    private enum BaselineState {
        Pending,
        Known,
        Unavailable,
    }

    private enum LineKind {
        Other,
        TokenCount,
        TurnContext,
        ThreadSettings,
        InterAgent,
    }

    private static readonly byte[] TokenCountMarker = Encoding.UTF8.GetBytes("\"type\":\"token_count\"");
    private static readonly byte[] TurnContextMarker = Encoding.UTF8.GetBytes("\"type\":\"turn_context\"");
    private static readonly byte[] ThreadSettingsMarker = Encoding.UTF8.GetBytes("\"type\":\"thread_settings_applied\"");
    private static readonly byte[] InterAgentMarker = Encoding.UTF8.GetBytes("\"type\":\"inter_agent_communication_metadata\"");
    private static readonly byte[] TimestampKey = Encoding.UTF8.GetBytes("\"timestamp\":\"");

    private static readonly string[] WindowSlots = { "primary", "secondary" };

    /// <summary>
    /// What one <c>token_count</c> event carried: the usage figure and the rate-limit snapshot.
    /// </summary>
    private sealed record TokenCountRecord(TokenCountInfo? Info, RateSnapshot? Limits);
    private sealed record IdLookup(string? Path, DateTime CheckedAtUtc);
    private sealed record LocateResult(List<(string Path, string SessionId)> Candidates, DateTime BuiltAtUtc);

    /// <summary>
    /// One reused chunk buffer through the forward and backward scans, closed over by the per-
    /// record delegates instead of allocated per span.
    /// </summary>
    private sealed class LineWindow : IDisposable {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
        private byte[]? _chunk;
        private long _start;
        private int _length;

        public LineWindow(Microsoft.Win32.SafeHandles.SafeFileHandle handle) => _handle = handle;

        public ReadOnlySpan<byte> Loaded => _chunk.AsSpan(0, _length);

        public int Load(long start, int count) {
            // The buffer is rented on first load and kept until Dispose, so every chunk of one
            // walk reuses the same array. Rent may return an array larger than ChunkBytes, which
            // is why Loaded is sliced to _length.
            _chunk ??= ArrayPool<byte>.Shared.Rent(ChunkBytes);
            _start = start;
            _length = ReadAt(_chunk.AsSpan(0, count), start);
            return _length;
        }

        public ReadOnlySpan<byte> Slice(long start, int count) {
            // A span that falls outside the loaded chunk, such as a line that straddles chunk
            // boundaries, is read into its own array. The span may come back shorter than count if
            // the file ends first.
            if (_chunk is null || start < _start || start + count > _start + _length) {
                byte[] own = new byte[count];
                return own.AsSpan(0, ReadAt(own, start));
            }

            return _chunk.AsSpan((int)(start - _start), count);
        }

        public void Dispose() {
            if (_chunk is not null) {
                ArrayPool<byte>.Shared.Return(_chunk);
            }
            _chunk = null;
            _length = 0;
        }

        private int ReadAt(Span<byte> buffer, long offset) {
            int total = 0;
            while (total < buffer.Length) {
                // RandomAccess.Read can return fewer bytes than asked, so the read repeats until
                // the span is full or the file ends.
                int read = RandomAccess.Read(_handle, buffer[total..], offset + total);
                if (read <= 0) {
                    break;
                }
                total += read;
            }

            return total;
        }
    }
}
