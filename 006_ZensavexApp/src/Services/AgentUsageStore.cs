/*
 * Keeps an in-memory view of agent sessions built from status hook events and statusline usage
 * updates, which arrive through notifier events subscribed in the constructor and removed in
 * Dispose. Each session is keyed by its session id, else its tab id, else its normalized working
 * directory, and each accepted update raises Changed so views can re-query by directory or tab.
 * Ending or forgetting sets a short fence on a key so that late events for it are ignored. Nested
 * sessions reported with a parent id live in a separate capped map, and both maps are pruned by
 * age as they are written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.Services;

/// <summary>Tracks agent sessions per workspace from the latest status and usage snapshots.</summary>
public sealed class AgentUsageStore : IAgentUsageStore, IDisposable
{
    /// <summary>
    /// Events for a fenced key are dropped within this window: fenced at t=0, an event at 4s is
    /// ignored, while one at 6s clears the fence and is accepted.
    /// </summary>
    internal static readonly TimeSpan EndedFence = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Sessions not seen for longer than this are removed on the next status or usage update.
    /// </summary>
    internal static readonly TimeSpan SessionRetention = TimeSpan.FromHours(6);
    internal static readonly TimeSpan NestedRetention = TimeSpan.FromHours(24);

    internal const int MaxNestedSessions = 256;

    private readonly IAgentStatusNotifier _statusNotifier;
    private readonly IAgentUsageNotifier _usageNotifier;
    private readonly ConcurrentDictionary<string, AgentSessionUsage> _sessions =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, NestedAgentSession> _nested =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a fenced key (session key, tab id or normalized directory) to the time the fence was
    /// set; an entry is removed only when it is looked up after expiry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _fences =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Every timestamp, retention check and fence check reads this clock, and assembly code can
    /// replace it.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public event EventHandler<AgentUsageChange>? Changed;

    public AgentUsageStore(
        IAgentStatusNotifier statusNotifier, IAgentUsageNotifier usageNotifier)
    {
        _statusNotifier = statusNotifier;
        _usageNotifier = usageNotifier;
        _statusNotifier.AgentStatusChanged += OnAgentStatusChanged;
        _usageNotifier.UsageChanged += OnUsageChanged;
    }

    public IReadOnlyList<AgentSessionUsage> GetSessions(
        string cwd, IReadOnlyCollection<string>? tabIds = null)
    {
        // A session matches by normalized directory or, when tab ids are given, by tab, so one
        // reported from another directory still shows for its tab.
        var key = WorkspacePathMatcher.Normalize(cwd);
        return _sessions.Values
            .Where(s => string.Equals(s.Cwd, key, StringComparison.Ordinal)
                || (tabIds is not null && s.TabId is not null && tabIds.Contains(s.TabId)))
            .OrderByDescending(s => s.LastSeenUtc)
            .ToList();
    }

    public void Forget(string cwd)
    {
        var key = WorkspacePathMatcher.Normalize(cwd);
        var now = UtcNow();
        // Only the keys of the removed sessions are fenced, not the directory, so an event for
        // this directory under a new key is accepted at once.
        var removed = RemoveWhere(s => string.Equals(s.Cwd, key, StringComparison.Ordinal), now);
        if (removed.Count > 0)
        {
            Changed?.Invoke(this, new AgentUsageChange(key, SessionKey: null, TabId: null));
        }
    }

    public void ForgetTab(string tabId)
    {
        if (string.IsNullOrEmpty(tabId))
        {
            return;
        }
        var now = UtcNow();
        var removed = RemoveWhere(s => IsOfTab(s, tabId), now);
        // The tab is fenced even when nothing was removed; IsFenced checks this fence only for
        // events that carry no session id.
        _fences[tabId] = now;
        if (removed.Count > 0)
        {
            Changed?.Invoke(this, new AgentUsageChange(removed[0].Cwd, SessionKey: null, TabId: tabId));
        }
    }

    public void RecordNested(string parentSessionId, AgentStatusEvent e)
    {
        var parent = NullIfBlank(parentSessionId);
        var sessionId = NullIfBlank(e.SessionId);
        var kind = NullIfBlank(e.AgentKind);
        if (parent is null || sessionId is null || e.AgentId is not null
            || kind is null
            || string.Equals(kind, "claude", StringComparison.OrdinalIgnoreCase)
            || AiHarness.IsOpenCodeBootSessionId(sessionId))
        {
            return;
        }

        // A missing directory is stored as empty, so an update keeps the earlier directory rather
        // than blanking it.
        var cwd = string.IsNullOrEmpty(e.Cwd) ? string.Empty : WorkspacePathMatcher.Normalize(e.Cwd);
        var tabId = NullIfBlank(e.TabId);
        var path = NullIfBlank(e.TranscriptPath);
        var now = UtcNow();
        var isNew = false;
        // An update keeps the previous tab, transcript path and directory when the new event lacks
        // them, but the parent is always replaced.
        var updated = _nested.AddOrUpdate(
            sessionId,
            _ =>
            {
                isNew = true;
                return new NestedAgentSession(sessionId, parent, kind, tabId, path, cwd, now, now);
            },
            (_, prev) => prev with
            {
                ParentSessionId = parent,
                TabId = tabId ?? prev.TabId,
                TranscriptPath = path ?? prev.TranscriptPath,
                Cwd = cwd.Length > 0 ? cwd : prev.Cwd,
                LastSeenUtc = now,
            });
        PruneNested(now);
        // Listeners are told only about new nested sessions and about stop or end events. An Ended
        // event does not remove the entry, which is left to pruning.
        if (isNew || e.Kind is AgentEventKind.SubagentStopped or AgentEventKind.Ended)
        {
            Changed?.Invoke(
                this,
                new AgentUsageChange(updated.Cwd, SessionKey: null, TabId: updated.TabId));
        }
    }

    public IReadOnlyList<NestedAgentSession> GetNestedSessions(string parentSessionId)
    {
        if (string.IsNullOrWhiteSpace(parentSessionId))
        {
            return Array.Empty<NestedAgentSession>();
        }
        return _nested.Values
            .Where(s => string.Equals(
                s.ParentSessionId, parentSessionId, StringComparison.Ordinal))
            .OrderByDescending(s => s.LastSeenUtc)
            .ToList();
    }

    private void PruneNested(DateTime now)
    {
        // Age pruning runs first, then the cap: with 260 recent entries, the 4 least recently seen
        // are evicted.
        foreach (var stale in _nested.Values.Where(s => now - s.LastSeenUtc > NestedRetention).ToList())
        {
            _nested.TryRemove(stale.SessionId, out _);
        }
        var over = _nested.Count - MaxNestedSessions;
        if (over <= 0)
        {
            return;
        }
        foreach (var oldest in _nested.Values.OrderBy(s => s.LastSeenUtc).Take(over).ToList())
        {
            _nested.TryRemove(oldest.SessionId, out _);
        }
    }

    /// <summary>
    /// A session with no session id is keyed by its tab id, so both fields are checked.
    /// </summary>
    private static bool IsOfTab(AgentSessionUsage s, string tabId) =>
        string.Equals(s.TabId, tabId, StringComparison.Ordinal)
        || string.Equals(s.SessionKey, tabId, StringComparison.Ordinal);

    private List<AgentSessionUsage> RemoveWhere(Func<AgentSessionUsage, bool> predicate, DateTime now)
    {
        var removed = new List<AgentSessionUsage>();
        // Candidates are copied out before removal. Only the entries this call actually removed
        // are fenced and returned, so one removed elsewhere at the same time is not counted.
        foreach (var stale in _sessions.Values.Where(predicate).ToList())
        {
            if (_sessions.TryRemove(stale.SessionKey, out var claimed))
            {
                _fences[claimed.SessionKey] = now;
                removed.Add(claimed);
            }
        }
        return removed;
    }

    private void OnAgentStatusChanged(object? sender, AgentStatusEvent e)
    {
        if (string.IsNullOrEmpty(e.Cwd) || e.AgentId is not null)
        {
            return;
        }
        var cwd = WorkspacePathMatcher.Normalize(e.Cwd);
        var tabId = NullIfBlank(e.TabId);
        var sessionId = NullIfBlank(e.SessionId);
        var now = UtcNow();

        // Ended is handled before the fence check, so a repeated end re-fences its key.
        if (e.Kind == AgentEventKind.Ended)
        {
            EndSession(sessionId, tabId, cwd, now);
            return;
        }
        if (IsFenced(sessionId, tabId, cwd, now))
        {
            return;
        }
        var key = KeyFor(sessionId, tabId, cwd);
        // A start in a tab evicts, and fences, that tab's sessions under any other key, so a
        // restarted harness replaces its old entry instead of adding a second.
        if (e.Kind == AgentEventKind.Started && tabId is not null)
        {
            RemoveWhere(
                s => IsOfTab(s, tabId) && !string.Equals(s.SessionKey, key, StringComparison.Ordinal),
                now);
        }
        var hook = new HookSnapshot(
            sessionId, e.TranscriptPath, e.EffortLevel, now, NullIfBlank(e.AgentKind));
        // Hook data is merged into any existing entry. The directory always takes the latest
        // value, while a missing tab id keeps the previous one.
        var updated = _sessions.AddOrUpdate(
            key,
            _ => new AgentSessionUsage(key, cwd, tabId, Statusline: null, hook, now),
            (_, prev) => prev with
            {
                Cwd = cwd,
                TabId = tabId ?? prev.TabId,
                Hook = MergeHook(prev.Hook, hook),
                LastSeenUtc = now,
            });
        Prune(now);
        Changed?.Invoke(this, new AgentUsageChange(cwd, key, updated.TabId));
    }

    // A session-id change replaces the previous snapshot outright; otherwise
    // values missing from the new event fall back to the previous snapshot's.
    private static HookSnapshot MergeHook(HookSnapshot? prev, HookSnapshot next)
    {
        if (prev is null)
        {
            return next;
        }
        if (next.SessionId is not null
            && prev.SessionId is not null
            && !string.Equals(next.SessionId, prev.SessionId, StringComparison.Ordinal))
        {
            return next;
        }
        return new HookSnapshot(
            SessionId: next.SessionId ?? prev.SessionId,
            TranscriptPath: next.TranscriptPath ?? prev.TranscriptPath,
            EffortLevel: next.EffortLevel ?? prev.EffortLevel,
            next.ReceivedAtUtc,
            AgentKind: next.AgentKind ?? prev.AgentKind);
    }

    private void OnUsageChanged(object? sender, AgentUsageUpdate e)
    {
        if (string.IsNullOrEmpty(e.Cwd))
        {
            return;
        }
        var cwd = WorkspacePathMatcher.Normalize(e.Cwd);
        var tabId = NullIfBlank(e.TabId);
        var sessionId = NullIfBlank(e.SessionId);
        var now = UtcNow();

        if (IsFenced(sessionId, tabId, cwd, now))
        {
            return;
        }
        var key = KeyFor(sessionId, tabId, cwd);
        var snapshot = new StatuslineSnapshot(
            sessionId,
            e.TranscriptPath,
            e.ModelId,
            e.ModelDisplayName,
            e.ContextTotalInputTokens,
            e.ContextWindowSize,
            e.ContextUsedPct,
            e.EffortLevel,
            e.CostUsd,
            e.Version,
            e.FiveHourUsedPct,
            e.FiveHourResetsAt,
            e.SevenDayUsedPct,
            e.SevenDayResetsAt,
            now);
        // The statusline snapshot replaces the previous one whole, whereas hook data is merged.
        var updated = _sessions.AddOrUpdate(
            key,
            _ => new AgentSessionUsage(key, cwd, tabId, snapshot, Hook: null, now),
            (_, prev) => prev with
            {
                Cwd = cwd,
                TabId = tabId ?? prev.TabId,
                Statusline = snapshot,
                LastSeenUtc = now,
            });
        Prune(now);
        Changed?.Invoke(this, new AgentUsageChange(cwd, key, updated.TabId));
    }

    private void EndSession(string? sessionId, string? tabId, string cwd, DateTime now)
    {
        List<AgentSessionUsage> removed;
        string? fencedKey = null;
        // The narrowest identifier decides what ends: the session id, else the tab, else every
        // session in the directory. With no session id and tab t1, t1's sessions are removed and
        // t1 is fenced.
        if (sessionId is not null)
        {
            fencedKey = sessionId;
            removed = RemoveWhere(
                s => string.Equals(s.SessionKey, sessionId, StringComparison.Ordinal), now);
            // The fence is set even when no entry matched, so updates arriving shortly after the
            // end are still dropped.
            _fences[sessionId] = now;
        }
        else if (tabId is not null)
        {
            removed = RemoveWhere(s => IsOfTab(s, tabId), now);
            _fences[tabId] = now;
        }
        else
        {
            removed = RemoveWhere(
                s => string.Equals(s.Cwd, cwd, StringComparison.Ordinal), now);
            _fences[cwd] = now;
        }
        // Changed is raised even when nothing was removed. SessionKey is set only when ending by
        // session id, and the tab falls back to the first removed session's tab.
        Changed?.Invoke(
            this, new AgentUsageChange(cwd, fencedKey, TabId: tabId ?? removed.FirstOrDefault()?.TabId));
    }

    /// <summary>
    /// With no session id and tab t2, the key is t2; with neither, the normalized directory is the
    /// key.
    /// </summary>
    private static string KeyFor(string? sessionId, string? tabId, string cwd) =>
        sessionId ?? tabId ?? cwd;

    /// <summary>
    /// A directory fence blocks every event from that directory, whatever ids it carries.
    /// </summary>
    private bool IsFenced(string? sessionId, string? tabId, string cwd, DateTime now)
    {
        if (sessionId is not null && IsFencedKey(sessionId, now))
        {
            return true;
        }
        if (sessionId is null && tabId is not null && IsFencedKey(tabId, now))
        {
            return true;
        }
        return IsFencedKey(cwd, now);
    }

    private bool IsFencedKey(string key, DateTime now)
    {
        if (!_fences.TryGetValue(key, out var at))
        {
            return false;
        }
        // Expired fences are removed lazily, on the first lookup after the window.
        if (now - at > EndedFence)
        {
            _fences.TryRemove(key, out _);
            return false;
        }
        return true;
    }

    private void Prune(DateTime now)
    {
        foreach (var stale in _sessions.Values.Where(s => now - s.LastSeenUtc > SessionRetention).ToList())
        {
            _sessions.TryRemove(stale.SessionKey, out _);
        }
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    public void Dispose()
    {
        _statusNotifier.AgentStatusChanged -= OnAgentStatusChanged;
        _usageNotifier.UsageChanged -= OnUsageChanged;
    }
}
