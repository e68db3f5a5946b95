/*
 * Aggregates per-request API usage events into per-session telemetry, split into segments by the
 * launch each event resolves to. Launches are registered with a tab key and an optional token.
 * Record resolves each event's launch by token first and then by echoed launch id, drops
 * redelivered request ids, and adds tokens and cost into the session's segment for that launch. It
 * then raises Changed once per distinct session/launch pair, after the lock is released. Readers
 * get snapshots built under the same lock. Record also runs a throttled sweep that drops stale
 * sessions and then the closed launches no session references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Services;

namespace Zensavex.App.Services.Telemetry;

/// <summary>
/// Folds hook-driven usage events into per-session telemetry (ADR-0023).
/// Owns the launch markers (registered when a tab is spawned), the per-tab
/// launch registry, and a revocable per-launch token index admitting a
/// session into a launch. Segment fold ADDS <see cref="ClaudeApiRequestEvent.Tokens"/>;
/// API-STATUS synthesized responses (no usage object, zero tokens) implicitly
/// contribute 0 through that field.
/// Retention (24h) is swept from Record at most every five minutes; a session
/// stays while any of its launch tabs is still open.
/// </summary>
public sealed class ClaudeTelemetryStore : IClaudeTelemetryStore
{
    /// <summary>Number of request ids remembered per session for dedup.</summary>
    internal const int MaxRequestIdsPerSession = 2048;

    /// <summary>
    /// Single lock guarding every collection below and _lastPruneUtc; Record raises Changed only
    /// after leaving it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, ClaudeTelemetryLaunch> _launches = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _tabLaunch = new(StringComparer.Ordinal); // tab → latest launchId
    private readonly Dictionary<string, string> _tokens = new(StringComparer.Ordinal);    // token → launchId
    /// <summary>
    /// Tabs reported closed. RegisterLaunch clears a tab's flag when the tab is reused, and pruning
    /// clears it only together with the tab's latest launch.
    /// </summary>
    private readonly HashSet<string> _closedTabs = new(StringComparer.Ordinal);
    /// <summary>
    /// First session id that folded an event under each launch; set once and never overwritten, and
    /// read only by IsResumeTarget for resumed launches without an explicit resume id.
    /// </summary>
    private readonly Dictionary<string, string> _firstSessionOfLaunch = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MutableSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue makes the first non-empty Record call run a sweep.
    /// </summary>
    private DateTime _lastPruneUtc = DateTime.MinValue;

    /// <summary>Retention period for telemetry data (24 hours).</summary>
    internal static TimeSpan Retention = TimeSpan.FromHours(24);

    /// <summary>Minimum interval between expensive prune sweeps.</summary>
    private static readonly TimeSpan PruneInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Test seam: the UTC clock used by the retention sweep can be replaced
    /// by tests to force the retention path.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <inheritdoc />
    public event EventHandler<ClaudeTelemetryChange>? Changed;

    /// <inheritdoc />
    public void RegisterLaunch(ClaudeTelemetryLaunch launch)
    {
        lock (_gate)
        {
            // Re-registering a LaunchId replaces the stored launch; _tabLaunch keeps only the
            // newest launch per tab, while older launches stay reachable by id and token.
            _launches[launch.LaunchId] = launch;
            _tabLaunch[launch.TabKey] = launch.LaunchId;
            // A reused tab makes segments of every launch on that tab count as live again, because
            // closure is tracked per tab.
            _closedTabs.Remove(launch.TabKey);
            // A launch without a token can only be resolved through an event's echoed LaunchId.
            if (!string.IsNullOrEmpty(launch.Token))
            {
                _tokens[launch.Token] = launch.LaunchId;
            }
        }
    }

    /// <inheritdoc />
    public void MarkLaunchClosed(string tabKey)
    {
        lock (_gate)
        {
            // Only flags the tab; nothing is removed here, so late events still resolve to the
            // closed launch until a sweep drops it.
            _closedTabs.Add(tabKey);
        }
    }

    /// <inheritdoc />
    public ClaudeTelemetryLaunch? GetLaunchForTab(string tabKey)
    {
        lock (_gate)
        {
            // Null when the tab was never registered or its latest launch id is no longer in
            // _launches.
            return _tabLaunch.TryGetValue(tabKey, out var launchId)
                ? (_launches.TryGetValue(launchId, out var launch) ? launch : null)
                : null;
        }
    }

    /// <inheritdoc />
    public ClaudeTelemetryLaunch? GetLaunch(string launchId)
    {
        lock (_gate)
        {
            return _launches.GetValueOrDefault(launchId);
        }
    }

    /// <inheritdoc />
    public bool IsKnownToken(string token)
    {
        lock (_gate)
        {
            return _tokens.ContainsKey(token);
        }
    }

    /// <inheritdoc />
    public void Record(IReadOnlyList<ClaudeApiRequestEvent> events)
    {
        // An empty batch returns before locking, so it neither sweeps nor notifies.
        if (events.Count == 0)
        {
            return;
        }

        // Changes are gathered under the lock and delivered afterwards, so handlers run without
        // holding _gate.
        var changes = new List<ClaudeTelemetryChange>();
        lock (_gate)
        {
            // Per-batch notification dedup. Example: three events of session S under launch L give
            // one change, and a fourth event of S with no resolvable launch adds a second change
            // for (S, null).
            var seen = new HashSet<(string, string?)>();
            foreach (var ev in events)
            {
                // Events without a session id are discarded along with their tokens and cost.
                if (string.IsNullOrWhiteSpace(ev.SessionId))
                {
                    continue;
                }

                // An event whose token and LaunchId match nothing still folds, into the session's
                // segment with a null LaunchId.
                var launch = ResolveLaunch(ev);
                if (!_sessions.TryGetValue(ev.SessionId, out var session))
                {
                    _sessions[ev.SessionId] = session = new MutableSession(ev.SessionId);
                }

                // Request-ID dedup layer (ADR-0023).
                if (!string.IsNullOrEmpty(ev.RequestId) && !session.RememberRequest(ev.RequestId))
                {
                    // A redelivered request id is skipped before folding, so it adds no tokens and
                    // no change. Events without a RequestId are never deduplicated.
                    continue;
                }

                // The first session that folds under a launch is recorded even if its events were
                // deduplicated earlier.
                if (launch != null && !_firstSessionOfLaunch.ContainsKey(launch.LaunchId))
                {
                    _firstSessionOfLaunch[launch.LaunchId] = ev.SessionId; // implicit-slot trigger
                }

                session.Fold(ev, launch);
                if (seen.Add((ev.SessionId, launch?.LaunchId)))
                {
                    changes.Add(new ClaudeTelemetryChange(ev.SessionId, launch?.LaunchId, launch?.WorktreePath, launch?.TabKey));
                }
            }

            // The sweep runs after folding and judges age by event timestamps. A session whose
            // events are all older than Retention, with no open tab, can therefore be removed
            // within this same call.
            PruneIfDue();
        }

        // The delegate is read once, so every change in this batch goes to the same subscriber
        // list.
        var handler = Changed;
        if (handler == null)
        {
            return;
        }

        foreach (var change in changes)
        {
            try
            {
                handler(this, change);
            }
            catch
            {
                // a broken subscriber must not break the store
            }
        }
    }

    /// <inheritdoc />
    public ClaudeTelemetrySession? GetSession(string sessionId)
    {
        lock (_gate)
        {
            // Segment and model lists are copied into the snapshot.
            return _sessions.TryGetValue(sessionId, out var session) ? Snapshot(session) : null;
        }
    }

    /// <inheritdoc />
    public ClaudeTelemetrySegment? GetSegment(string sessionId, string launchId)
    {
        lock (_gate)
        {
            // Matches the segment by exact LaunchId; null when the session is unknown or has no
            // segment for that launch.
            return _sessions.TryGetValue(sessionId, out var session)
                ? session.Segments.FirstOrDefault(s => s.LaunchId == launchId)?.Snapshot()
                : null;
        }
    }

    // ----- internals -----

    private ClaudeTelemetryLaunch? ResolveLaunch(ClaudeApiRequestEvent ev)
    {
        // A registered token wins over the echoed LaunchId; an unknown token falls back to the
        // echoed id.
        if (ev.Token is { Length: > 0 } token && _tokens.TryGetValue(token, out var launchId) &&
            _launches.TryGetValue(launchId, out var byToken))
        {
            return byToken;
        }

        // An echoed id counts only when that launch is still registered.
        return ev.LaunchId is { Length: > 0 } echoed ? _launches.GetValueOrDefault(echoed) : null;
    }

    private ClaudeTelemetrySession Snapshot(MutableSession session)
    {
        // Segments are appended in first-seen order, so index 0 is the launch the session first
        // folded under.
        var firstLaunchId = session.Segments.Count > 0 ? session.Segments[0].LaunchId : null;
        var firstLaunch = firstLaunchId != null
            ? _launches.GetValueOrDefault(firstLaunchId)
            : null;
        // A session is covered from its start when its first segment's launch exists and did not
        // resume this session; a first segment with no launch gives false.
        var coveredFromStart = firstLaunch != null && !IsResumeTarget(firstLaunch, session.SessionId);
        // Terminal launch is the last-created segment whose launch is still registered. Segments
        // with a null or pruned launch are skipped, so worktree and tab come from the newest known
        // launch.
        var terminal = session.Segments
            .Select(s => s.LaunchId is { } id ? _launches.GetValueOrDefault(id) : null)
            .LastOrDefault(l => l != null);
        // Live while any segment's launch tab is still open. A foreign-token
        // session may produce a segment with LaunchId==null (no correlation),
        // which is always closed and cannot be steered.
        var live = session.Segments.Any(s => s.LaunchId is { } id &&
                                            _launches.TryGetValue(id, out var launch) &&
                                            !_closedTabs.Contains(launch.TabKey));
        return new ClaudeTelemetrySession(
            session.SessionId,
            terminal?.WorktreePath,
            terminal?.TabKey,
            coveredFromStart,
            session.Models.ToList(),
            session.Segments.Select(s => s.Snapshot()).ToList(),
            live);
    }

    private bool IsResumeTarget(ClaudeTelemetryLaunch launch, string sessionId)
    {
        // When an explicit resume id is present it decides alone, compared case-insensitively.
        if (!string.IsNullOrEmpty(launch.ResumeSessionId))
        {
            return string.Equals(launch.ResumeSessionId, sessionId, StringComparison.OrdinalIgnoreCase);
        }

        // Otherwise a resumed launch treats its first folded session as the resumed one. Example:
        // launch L has Resumed=true and session A folds first, so A is not covered from start; a
        // later session B under L is.
        return launch.Resumed &&
               _firstSessionOfLaunch.TryGetValue(launch.LaunchId, out var first) &&
               string.Equals(first, sessionId, StringComparison.Ordinal);
    }

    private void PruneIfDue()
    {
        // Reads the replaceable clock so tests can advance time.
        var now = UtcNow();
        // Throttle example: last sweep at 10:00, so 10:04 returns early and 10:05 runs.
        if (now - _lastPruneUtc < PruneInterval)
        {
            return;
        }

        _lastPruneUtc = now;
        // Iterates a copy so sessions can be removed from the dictionary inside the loop.
        foreach (var session in _sessions.Values.ToList())
        {
            // Uses the same open-tab test as Snapshot's liveness, so a live session is never
            // dropped however old its events are.
            if (now - session.LastEventUtc >= Retention &&
                !session.Segments.Any(s => s.LaunchId is { } id &&
                                           _launches.TryGetValue(id, out var launch) &&
                                           !_closedTabs.Contains(launch.TabKey)))
            {
                _sessions.Remove(session.SessionId);
            }
        }

        // A closed launch survives while a session segment still references
        // it; once the window passes nothing can fold into it again, so its
        // index lines are dropped with it.
        var referenced = new HashSet<string>(
            _sessions.Values.SelectMany(s => s.Segments).Select(s => s.LaunchId)
                .OfType<string>(),
            StringComparer.Ordinal);
        // A launch goes only when no remaining segment references it, its tab is closed and it
        // started at least Retention ago; sessions are swept first so their references are already
        // gone.
        foreach (var launch in _launches.Values.ToList())
        {
            if (!referenced.Contains(launch.LaunchId) &&
                _closedTabs.Contains(launch.TabKey) &&
                now - launch.StartedAtUtc >= Retention)
            {
                _launches.Remove(launch.LaunchId);
                _firstSessionOfLaunch.Remove(launch.LaunchId);
                if (launch.Token != null)
                {
                    _tokens.Remove(launch.Token);
                }

                // The tab mapping and closed flag go only if this launch is still the tab's
                // latest; a newer launch on the same tab keeps both.
                if (_tabLaunch.TryGetValue(launch.TabKey, out var current) && current == launch.LaunchId)
                {
                    _tabLaunch.Remove(launch.TabKey);
                    _closedTabs.Remove(launch.TabKey);
                }
            }
        }
    }

    /// <summary>
    /// Running totals for one session under one launch, or under no launch when LaunchId is null;
    /// mutated only under the store's lock.
    /// </summary>
    private sealed class MutableSegment
    {
        private DateTime? _launchStartedAtUtc;
        private double _cost;
        private int _calls;
        private int _unpriced;
        private DateTime _first;
        private DateTime _last;
        private ClaudeTokenTotals _main = ClaudeTokenTotals.Zero;
        private ClaudeTokenTotals _subagents = ClaudeTokenTotals.Zero;
        private ClaudeTokenTotals _workflows = ClaudeTokenTotals.Zero;
        private ClaudeTokenTotals _auxiliary = ClaudeTokenTotals.Zero;
        private readonly List<string> _runOrder = new();
        private readonly Dictionary<string, ClaudeTelemetryRun> _runs = new(StringComparer.Ordinal);

        /// <summary>
        /// First and last start at the creating event's timestamp and widen as more events fold.
        /// </summary>
        public MutableSegment(string? launchId, DateTime? launchStartedAtUtc, DateTime firstEventUtc)
        {
            LaunchId = launchId;
            _launchStartedAtUtc = launchStartedAtUtc;
            _first = firstEventUtc;
            _last = firstEventUtc;
        }

        public string? LaunchId { get; }

        // Additive ONLY: never assigned or max'd. Buckets are
        // formed from the outcome's OWN attribution signals via the shared
        // ClaudeTelemetryBuckets classifier.
        public void Fold(ClaudeApiRequestEvent ev)
        {
            // Each event lands in exactly one bucket; anything the classifier does not map to
            // Main, Subagents or Workflows goes to auxiliary.
            switch (ClaudeTelemetryBuckets.Classify(ev.QuerySource, ev.WorkflowRunId))
            {
                case TelemetryBucket.Main:
                    _main += ev.Tokens;
                    break;
                case TelemetryBucket.Subagents:
                    _subagents += ev.Tokens;
                    break;
                case TelemetryBucket.Workflows:
                    _workflows += ev.Tokens;
                    break;
                default:
                    _auxiliary += ev.Tokens;
                    break;
            }

            // Missing cost counts as zero in both the total and the run.
            var cost = ev.CostUsd ?? 0;
            _cost += cost;
            _calls++;
            // Counts events with tokens but no positive cost. Example: cost null with 500 tokens
            // increments it, while zero-token synthesized responses do not.
            if (cost <= 0 && !ev.Tokens.IsZero)
            {
                _unpriced++;
            }

            if (!string.IsNullOrEmpty(ev.WorkflowRunId))
            {
                var runId = ev.WorkflowRunId!;
                // The first non-null WorkflowName seen for a run is kept; later names do not
                // overwrite it.
                if (_runs.TryGetValue(runId, out var existing))
                {
                    _runs[runId] = existing with
                    {
                        Name = existing.Name ?? ev.WorkflowName,
                        Tokens = existing.Tokens + ev.Tokens,
                        CostUsd = existing.CostUsd + cost,
                        ApiCalls = existing.ApiCalls + 1,
                    };
                }
                else
                {
                    // _runOrder fixes the snapshot's run order to first appearance, which the
                    // dictionary does not guarantee.
                    _runOrder.Add(runId);
                    _runs[runId] = new ClaudeTelemetryRun(runId, ev.WorkflowName, ev.Tokens, cost, 1);
                }
            }

            // Events may arrive out of order, so first and last track the earliest and latest
            // timestamps, not arrival order.
            if (ev.TimestampUtc < _first)
            {
                _first = ev.TimestampUtc;
            }

            if (ev.TimestampUtc > _last)
            {
                _last = ev.TimestampUtc;
            }
        }

        /// <summary>
        /// Runs are copied into a new list in first-seen order.
        /// </summary>
        public ClaudeTelemetrySegment Snapshot() => new(
            LaunchId,
            _launchStartedAtUtc,
            _first,
            _last,
            _main,
            _subagents,
            _workflows,
            _auxiliary,
            _runOrder.Select(id => _runs[id]).ToList(),
            _cost,
            _calls,
            _unpriced);
    }

    /// <summary>
    /// All events of one session id: its segments per launch, the models seen and a bounded dedup
    /// window.
    /// </summary>
    private sealed class MutableSession
    {
        /// <summary>
        /// Set answers membership; the queue remembers insertion order for eviction.
        /// </summary>
        private readonly HashSet<string> _requestIds = new(StringComparer.Ordinal);
        private readonly Queue<string> _requestOrder = new();

        public MutableSession(string sessionId)
        {
            SessionId = sessionId;
            Segments = new List<MutableSegment>();
            Models = new List<string>();
            // MinValue lets the first event's timestamp always raise LastEventUtc.
            LastEventUtc = DateTime.MinValue;
        }

        public string SessionId { get; }
        public List<MutableSegment> Segments { get; }
        public List<string> Models { get; }
        public DateTime LastEventUtc { get; private set; }

        public bool RememberRequest(string requestId)
        {
            if (!_requestIds.Add(requestId))
            {
                return false; // duplicate delivery
            }

            _requestOrder.Enqueue(requestId);
            // Window of 2048 ids: adding the 2049th distinct id forgets the oldest, so a
            // redelivery of that id would fold again.
            if (_requestOrder.Count > MaxRequestIdsPerSession)
            {
                _requestIds.Remove(_requestOrder.Dequeue());
            }

            return true;
        }

        public void Fold(ClaudeApiRequestEvent ev, ClaudeTelemetryLaunch? launch)
        {
            // One segment per launch per session. All events without a launch share the
            // null-LaunchId segment, and an event returning to an earlier launch reuses that
            // segment.
            var segment = Segments.FirstOrDefault(s => s.LaunchId == launch?.LaunchId);
            if (segment == null)
            {
                Segments.Add(segment = new MutableSegment(launch?.LaunchId, launch?.StartedAtUtc, ev.TimestampUtc));
            }

            segment.Fold(ev);
            // Models are kept in first-seen order without duplicates; empty or null model names
            // are ignored.
            if (ev.Model is { Length: > 0 } model && !Models.Contains(model))
            {
                Models.Add(model);
            }

            if (ev.TimestampUtc > LastEventUtc)
            {
                LastEventUtc = ev.TimestampUtc;
            }
        }
    }
}
