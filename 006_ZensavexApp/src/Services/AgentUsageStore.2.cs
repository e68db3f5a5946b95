/*
 * Keeps one usage record per agent session by merging two notifier streams into a concurrent map:
 * status (hook) events and statusline usage updates. Each record is keyed by session id, else tab
 * id, else normalized working directory. Ending or forgetting sessions removes matching entries
 * and stamps a fence on their keys, so late events for those keys are dropped for a few seconds.
 * Every accepted event prunes long-idle entries and raises Changed with the directory, key and
 * tab. UtcNow can be replaced to control time, and Dispose unsubscribes both handlers.
 */
using System.Collections.Concurrent;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.Services;

public sealed class AgentUsageStore : IAgentUsageStore, IDisposable
{
    /// <summary>
    /// Window after an end or forget during which events for the same key are ignored; IsFencedKey
    /// drops an older fence lazily when it next looks it up.
    /// </summary>
    internal static readonly TimeSpan EndedFence = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Entries whose LastSeenUtc is older than this are removed by Prune on the next accepted
    /// event.
    /// </summary>
    internal static readonly TimeSpan SessionRetention = TimeSpan.FromHours(6);

    private readonly IAgentStatusNotifier _statusNotifier;
    private readonly IAgentUsageNotifier _usageNotifier;
    private readonly ConcurrentDictionary<string, AgentSessionUsage> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTime> _fences = new(StringComparer.Ordinal);

    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public event EventHandler<AgentUsageChange>? Changed;

    public AgentUsageStore(IAgentStatusNotifier statusNotifier, IAgentUsageNotifier usageNotifier)
    {
        _statusNotifier = statusNotifier;
        _usageNotifier = usageNotifier;
        _statusNotifier.AgentStatusChanged += OnAgentStatusChanged;
        _usageNotifier.UsageChanged += OnUsageChanged;
    }

    /// <summary>
    /// An entry matches on its normalized cwd or, when tabIds is given, on its tab, so a tab's
    /// sessions still show after its directory changed; newest first.
    /// </summary>
    public IReadOnlyList<AgentSessionUsage> GetSessions(string? cwd, IReadOnlyCollection<string>? tabIds = null)
    {
        var key = WorkspacePathMatcher.Normalize(cwd);
        return _sessions.Values
            .Where(s => string.Equals(s.Cwd, key, StringComparison.Ordinal)
                        || (tabIds != null && s.TabId != null && tabIds.Contains(s.TabId)))
            .OrderByDescending(s => s.LastSeenUtc)
            .ToList();
    }

    public void Forget(string? cwd)
    {
        var key = WorkspacePathMatcher.Normalize(cwd);
        var now = UtcNow();
        // Only the removed session keys are fenced, not the directory, so events from this
        // directory that arrive under a new key are accepted at once.
        var removed = RemoveWhere(s => string.Equals(s.Cwd, key, StringComparison.Ordinal), now);
        if (removed.Count > 0)
        {
            Changed?.Invoke(this, new AgentUsageChange(key, null, null));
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
        // The fence is set even when nothing was removed, so a tab closed before its first event
        // still blocks late events for that tab.
        _fences[tabId] = now;
        if (removed.Count > 0)
        {
            // Only the first removed entry's cwd is reported, even if the removed entries came
            // from several directories.
            Changed?.Invoke(this, new AgentUsageChange(removed[0].Cwd, null, tabId));
        }
    }

    private static bool IsOfTab(AgentSessionUsage s, string tabId)
    {
        // SessionKey is checked as well because a session without a session id is keyed by its tab
        // id.
        return string.Equals(s.TabId, tabId, StringComparison.Ordinal)
            || string.Equals(s.SessionKey, tabId, StringComparison.Ordinal);
    }

    private List<AgentSessionUsage> RemoveWhere(Func<AgentSessionUsage, bool> predicate, DateTime now)
    {
        var removed = new List<AgentSessionUsage>();
        // Matches are copied first so the map is not changed while enumerating; if another thread
        // already removed an entry, TryRemove fails and that entry is neither fenced nor returned.
        foreach (var s in _sessions.Values.Where(predicate).ToList())
        {
            if (_sessions.TryRemove(s.SessionKey, out var prev))
            {
                _fences[prev.SessionKey] = now;
                removed.Add(prev);
            }
        }

        return removed;
    }

    private void OnAgentStatusChanged(object? sender, AgentStatusEvent e)
    {
        if (string.IsNullOrEmpty(e.Cwd))
        {
            return;
        }

        if (e.AgentId != null)
        {
            return;
        }

        var cwd = WorkspacePathMatcher.Normalize(e.Cwd);
        var tabId = NullIfBlank(e.TabId);
        var sessionId = NullIfBlank(e.SessionId);
        var now = UtcNow();
        // End is handled before the fence check, so a repeated End fences the keys again and
        // raises Changed again.
        if (e.Kind == AgentEventKind.End)
        {
            EndSession(sessionId, tabId, cwd, now);
            return;
        }

        if (IsFenced(sessionId, tabId, cwd, now))
        {
            return;
        }

        var key = KeyFor(sessionId, tabId, cwd);
        // A new session start in a tab evicts that tab's older sessions under other keys, e.g. tab
        // "t1" holding session "a" then starting "b" removes and fences "a".
        if (e.Kind == AgentEventKind.SessionStart && tabId != null)
        {
            RemoveWhere(s => IsOfTab(s, tabId) && !string.Equals(s.SessionKey, key, StringComparison.Ordinal), now);
        }

        var hook = new HookSnapshot(sessionId, e.TranscriptPath, e.EffortLevel, now, NullIfBlank(e.AgentKind));
        var snapshot = _sessions.AddOrUpdate(
            key,
            _ => new AgentSessionUsage(key, cwd, tabId, null, hook, now),
            (_, prev) => prev with
            {
                Cwd = cwd,
                TabId = tabId ?? prev.TabId,
                Hook = MergeHook(prev.Hook, hook),
                LastSeenUtc = now
            });

        Prune(now);
        Changed?.Invoke(this, new AgentUsageChange(cwd, key, snapshot.TabId));
    }

    /// <summary>
    /// Missing fields in the new snapshot are filled from the previous one, unless both carry
    /// different session ids; then the old data belongs to another session and is discarded.
    /// ReceivedAtUtc always comes from next.
    /// </summary>
    private static HookSnapshot MergeHook(HookSnapshot? prev, HookSnapshot next)
    {
        if (prev is null)
        {
            return next;
        }

        if (next.SessionId is not null && prev.SessionId is not null
            && !string.Equals(next.SessionId, prev.SessionId, StringComparison.Ordinal))
        {
            return next;
        }

        return new HookSnapshot(
            next.SessionId ?? prev.SessionId,
            next.TranscriptPath ?? prev.TranscriptPath,
            next.EffortLevel ?? prev.EffortLevel,
            next.ReceivedAtUtc,
            next.AgentKind ?? prev.AgentKind);
    }

    /// <summary>
    /// Statusline data is replaced whole rather than merged, and the entry's hook snapshot is kept;
    /// End and AgentId are not examined here.
    /// </summary>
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
        var update = new StatuslineSnapshot(
            sessionId, e.TranscriptPath, e.ModelId, e.ModelDisplayName,
            e.ContextTotalInputTokens, e.ContextWindowSize, e.ContextUsedPct,
            e.EffortLevel, e.CostUsd, e.Version,
            e.FiveHourUsedPct, e.FiveHourResetsAt,
            e.SevenDayUsedPct, e.SevenDayResetsAt,
            now);

        var snapshot = _sessions.AddOrUpdate(
            key,
            _ => new AgentSessionUsage(key, cwd, tabId, update, null, now),
            (_, prev) => prev with
            {
                Cwd = cwd,
                TabId = tabId ?? prev.TabId,
                Statusline = update,
                LastSeenUtc = now
            });

        Prune(now);
        Changed?.Invoke(this, new AgentUsageChange(cwd, key, snapshot.TabId));
    }

    /// <summary>
    /// Uses the most specific identity available: the session id, else the tab, else the whole
    /// directory. Changed is raised even when nothing was removed.
    /// </summary>
    private void EndSession(string? sessionId, string? tabId, string cwd, DateTime now)
    {
        List<AgentSessionUsage> removed;
        string? eventKey = null;
        if (sessionId != null)
        {
            eventKey = sessionId;
            removed = RemoveWhere(s => string.Equals(s.SessionKey, sessionId, StringComparison.Ordinal), now);
            _fences[sessionId] = now;
        }
        else if (tabId != null)
        {
            removed = RemoveWhere(s => IsOfTab(s, tabId), now);
            _fences[tabId] = now;
        }
        else
        {
            removed = RemoveWhere(s => string.Equals(s.Cwd, cwd, StringComparison.Ordinal), now);
            _fences[cwd] = now;
        }

        // The tab comes from the event, else from the first removed entry; the key is set only
        // when a session id was given.
        Changed?.Invoke(this, new AgentUsageChange(cwd, eventKey, tabId ?? removed.FirstOrDefault()?.TabId));
    }

    private static string KeyFor(string? sessionId, string? tabId, string cwd)
    {
        return sessionId ?? tabId ?? cwd;
    }

    /// <summary>
    /// An event with a session id is checked against its id and its cwd but not its tab. The cwd
    /// fence applies to every event, so ending a directory-keyed session blocks all events for that
    /// directory.
    /// </summary>
    private bool IsFenced(string? sessionId, string? tabId, string cwd, DateTime now)
    {
        if (sessionId != null && IsFencedKey(sessionId, now))
        {
            return true;
        }

        if (sessionId == null && tabId != null && IsFencedKey(tabId, now))
        {
            return true;
        }

        return IsFencedKey(cwd, now);
    }

    private bool IsFencedKey(string key, DateTime now)
    {
        if (!_fences.TryGetValue(key, out var endedAt))
        {
            return false;
        }

        // A fence exactly EndedFence old still blocks; only a strictly greater age expires it.
        if (now - endedAt > EndedFence)
        {
            _fences.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    private void Prune(DateTime now)
    {
        // Pruning runs only when an event is accepted, so stale entries stay until the next
        // update.
        foreach (var stale in _sessions.Values.Where(s => now - s.LastSeenUtc > SessionRetention).ToList())
        {
            _sessions.TryRemove(stale.SessionKey, out _);
        }
    }

    private static string? NullIfBlank(string? value)
    {
        // Whitespace-only ids count as missing, so they never become keys or fence entries.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void Dispose()
    {
        _statusNotifier.AgentStatusChanged -= OnAgentStatusChanged;
        _usageNotifier.UsageChanged -= OnUsageChanged;
    }
}
