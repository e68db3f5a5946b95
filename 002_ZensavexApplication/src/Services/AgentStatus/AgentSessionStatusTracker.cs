using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.AgentStatus;

/// <summary>
/// Turns raw, unordered, occasionally-absent Claude Code hook events into one calm, stable status
/// per session. This is the heart of "not a flood of noisy messages".
/// <para>
/// Everything here is pure and deterministic: <see cref="Apply"/> takes one event and returns the
/// resulting status plus whether the visible status changed. Timing and notifications live
/// elsewhere, so every rule below is unit-testable without a process or a display.
/// </para>
/// <list type="bullet">
/// <item><c>Notification</c> has no stable ordering relative to <c>Stop</c>, and can arrive with no
/// <c>Stop</c> at all.</item>
/// <item>A turn that ends while subagents are still pending defers completion until the last one
/// stops.</item>
/// <item>Background counters are omitted once they reach zero, so zero is inferred from
/// absence.</item>
/// </list>
/// </summary>
public sealed class AgentSessionStatusTracker
{
    /// <summary>
    /// Hard cap on retained sessions; the oldest is evicted so the tracker's memory stays bounded.
    /// </summary>
    public const int MaxSessions = 64;

    /// <summary>Cap on remembered stopped agent ids; recycled wholesale when hit.</summary>
    private const int MaxStoppedAgentIds = 512;

    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    private long _touchCounter;

    /// <summary>
    /// Snapshots of the retained sessions. Exposed for tests and diagnostics; the hot path never
    /// pays for it.
    /// </summary>
    public IEnumerable<SessionSnapshot> Snapshots =>
        _sessions.Values.Select(s => new SessionSnapshot(s.Key, s.Cwd, s.VisibleKind, s.Message, s.Failed, s.Paused));

    /// <summary>
    /// Drop every listed session without reporting anything.
    /// </summary>
    public void Forget(IEnumerable<string> sessionKeys)
    {
        foreach (var key in sessionKeys)
        {
            _sessions.Remove(key);
        }
    }

    /// <summary>
    /// Clears the Failed flag and its message once the user has seen the failure.
    /// </summary>
    public void AcknowledgeFailures(IEnumerable<string> sessionKeys)
    {
        foreach (var key in sessionKeys)
        {
            if (_sessions.TryGetValue(key, out var s) && s.Failed)
            {
                s.Failed = false;
                s.Message = null;
            }
        }
    }

    /// <summary>
    /// Forces a running or waiting session into its interrupted state, for exercising the recovery
    /// path without aborting a real run. Returns null for any other session.
    /// </summary>
    public TrackerResult? MarkInterrupted(string sessionKey)
    {
        if (!_sessions.TryGetValue(sessionKey, out var s) ||
            s.VisibleKind is not (AgentEventKind.Working or AgentEventKind.Waiting))
        {
            return null;
        }

        Touch(sessionKey);
        return ShowInterrupted(s, true);
    }

    /// <summary>
    /// Apply one event. Returns what changed; <see cref="TrackerResult.VisibleKind"/> is null when the
    /// visible status is unchanged (the common case for duplicate and over-eager events).
    /// </summary>
    public TrackerResult Apply(AgentStatusEvent e)
    {
        var key = SessionKeyFor(e);
        var s = Touch(key);

        // Only the first non-blank cwd is kept here. A lead-agent event without an agent id can
        // still replace it further down, but subagent events never can.
        if (s.Cwd.Length == 0 && !string.IsNullOrWhiteSpace(e.Cwd))
        {
            s.Cwd = e.Cwd;
        }

        if (e.BackgroundAgentCount is not null)
        {
            s.SawBackgroundCounts = true;
        }

        // Subagent and SubagentComplete events always reach the switch below, even when they carry
        // an agent id.
        if (e.Kind is not (AgentEventKind.SubagentStarted or AgentEventKind.SubagentStopped))
        {
            // Events raised inside a subagent only steer its prompt, pause and relight bookkeeping;
            // the lead's own status comes from the lead's events.
            if (e.AgentId is not null && e.Kind != AgentEventKind.Waiting)
            {
                if (e.Kind == AgentEventKind.Idle && AgentErrorCodes.IsUsageLimit(e.Error))
                {
                    var wasPrompting = e.AgentId == s.PromptingAgentId;
                    if (wasPrompting)
                    {
                        s.PromptingAgentId = null;
                    }
                    // A subagent's usage-limit stop pauses the session only while the session
                    // shows Running, or shows WaitingForInput because of that same agent's prompt.
                    // In every other state it is swallowed so that it does not repaint a finished
                    // or idle session.
                    if (s.VisibleKind != AgentEventKind.Working &&
                        !(wasPrompting && s.VisibleKind == AgentEventKind.Waiting))
                    {
                        return Swallow(s);
                    }
                    s.LimitedAgentIds.Add(e.AgentId);
                    // Removing the agent from ResumeCandidates restarts its two-sighting count. A
                    // running event seen before this new limit cannot count toward resuming from
                    // it.
                    s.ResumeCandidates.Remove(e.AgentId);
                    return ShowPaused(s, e.ErrorMessage);
                }

                // When paused, a running event from one of the agents that hit the limit resumes
                // only on its second sighting. The first sighting just adds the agent to
                // ResumeCandidates, for the same one-sighting-is-not-enough reason used for
                // relighting.
                if (s.Paused && e.Kind == AgentEventKind.Working && s.LimitedAgentIds.Contains(e.AgentId) &&
                    !s.ResumeCandidates.Add(e.AgentId))
                {
                    return ResumeFromPause(s);
                }

                if (e.Kind == AgentEventKind.Working && e.PermissionRequest == true)
                {
                    s.PromptingAgentId = e.AgentId;
                    return Swallow(s);
                }

                // Any later event from the agent that raised the prompt means the prompt has been
                // answered, so a WaitingForInput status goes back to Running.
                if (e.AgentId == s.PromptingAgentId)
                {
                    s.PromptingAgentId = null;
                    if (s.VisibleKind == AgentEventKind.Waiting)
                    {
                        return Show(s, AgentEventKind.Working);
                    }
                }

                if (e.Kind == AgentEventKind.Working && TryRelightAfterInterrupt(s, e.AgentId))
                {
                    return ShowAfterInterrupt(s, AgentEventKind.Working);
                }
                return Swallow(s);
            }

            if (e.AgentId is null && !string.IsNullOrWhiteSpace(e.Cwd))
            {
                s.Cwd = e.Cwd;
            }
        }

        switch (e.Kind)
        {
            case AgentEventKind.SubagentStarted:
                if (e.AgentId is not null)
                {
                    s.PendingAgentIds.Add(e.AgentId);
                }
                else
                {
                    s.PendingAnonymous++;
                }

                // A new subagent starting means usage is available again, so this resumes from a
                // pause without needing a second sighting.
                if (s.Paused)
                {
                    return ResumeFromPause(s);
                }
                // A new subagent after completion reopens the turn. Completion is deferred again
                // until the pending subagents drain.
                if (s.VisibleKind == AgentEventKind.Idle)
                {
                    s.DoneDeferred = true;
                    return Show(s, AgentEventKind.Working);
                }
                if (TryRelightAfterInterrupt(s, e.AgentId))
                {
                    return ShowAfterInterrupt(s, AgentEventKind.Working);
                }
                return Swallow(s);

            case AgentEventKind.SubagentStopped:
                if (e.AgentId is not null)
                {
                    s.PendingAgentIds.Remove(e.AgentId);
                    s.RelightCandidates.Remove(e.AgentId);
                    // The stopped-id set is emptied all at once when it reaches the cap, not
                    // trimmed one by one. After a reset, an id that stopped earlier could become a
                    // relight candidate again.
                    if (s.StoppedAgentIds.Count >= MaxStoppedAgentIds)
                    {
                        s.StoppedAgentIds.Clear();
                    }
                    s.StoppedAgentIds.Add(e.AgentId);
                }
                else if (s.PendingAnonymous > 0)
                {
                    s.PendingAnonymous--;
                }

                var promptEnded = e.AgentId is not null && e.AgentId == s.PromptingAgentId;
                if (promptEnded)
                {
                    s.PromptingAgentId = null;
                }

                if (e.BackgroundAgentCount is int remainingAgents)
                {
                    // The count from a SubagentComplete event appears to still include the agent
                    // that just stopped, so one is subtracted. Example: a count of 3 gives 2.
                    // Math.Min means this path can lower the live count but never raise it.
                    s.LiveBackgroundAgents = Math.Min(s.LiveBackgroundAgents, Math.Max(0, remainingAgents - 1));
                }

                // The deferred completion is shown here directly and not through Show. This keeps
                // InterruptedTurn and RelightCandidates as they are, and it produces no
                // AnnounceDone.
                if (s.DoneDeferred && s.PendingCount == 0)
                {
                    s.DoneDeferred = false;
                    s.VisibleKind = AgentEventKind.Idle;
                    s.Message = null;
                    s.Failed = false;
                    ClearPause(s);
                    return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Idle, null, false);
                }
                if (promptEnded && s.VisibleKind == AgentEventKind.Waiting)
                {
                    return Show(s, AgentEventKind.Working);
                }
                // After an interrupt, the session falls back to Idle once at most one background
                // agent is reported; by the same reading, that remaining one is the agent now
                // stopping. A null count fails this pattern, so nothing changes.
                if (s.InterruptedTurn && s.VisibleKind == AgentEventKind.Working &&
                    e.BackgroundAgentCount is <= 1)
                {
                    return ShowAfterInterrupt(s, AgentEventKind.Started);
                }
                return Swallow(s);

            case AgentEventKind.Started:
                // A compaction restart keeps whatever the session already shows.
                if (AgentStartSources.IsCompaction(e.StartSource) && s.VisibleKind is not null)
                {
                    return Swallow(s);
                }
                s.PendingAgentIds.Clear();
                s.PendingAnonymous = 0;
                s.DoneDeferred = false;
                s.HadLiveBackgroundTasks = false;
                s.LiveBackgroundAgents = 0;
                s.StoppedAgentIds.Clear();
                s.PromptingAgentId = null;
                return Show(s, AgentEventKind.Started);

            case AgentEventKind.Working:
                s.DoneDeferred = false;
                if (e.PermissionRequest == true)
                {
                    s.PromptingAgentId = null;
                }
                return Show(s, AgentEventKind.Working);

            case AgentEventKind.Waiting:
                // Notification kinds classified as noise must not repaint status.
                if (AgentNotificationTypes.Classify(e.NotificationType) == AgentNotificationClass.Ignored)
                {
                    return Swallow(s);
                }
                // BecameWaiting is true only on a change into WaitingForInput. A repeated
                // notification still updates the message but is not reported as a new wait.
                var becameWaiting = s.VisibleKind != AgentEventKind.Waiting;
                var shown = Show(s, AgentEventKind.Waiting, e.Message) with { BecameWaiting = becameWaiting };
                return shown;

            case AgentEventKind.Idle:
                // A 429/overload ends the turn with a usage-limit error; the session is paused until
                // the user acts.
                if (AgentErrorCodes.IsUsageLimit(e.Error))
                {
                    s.DoneDeferred = false;
                    s.InterruptedTurn = false;
                    return ShowPaused(s, e.ErrorMessage);
                }

                // A failed turn is the user's "it hung" signal; it must never let a blocker or done
                // state take its place.
                if (!string.IsNullOrWhiteSpace(e.Error))
                {
                    s.DoneDeferred = false;
                    if (e.BackgroundTaskCount is { } failedTasks)
                    {
                        s.HadLiveBackgroundTasks = failedTasks > 0;
                    }
                    return ShowFailed(s, string.IsNullOrWhiteSpace(e.ErrorMessage) ? null : e.ErrorMessage);
                }

                if (e.BackgroundAgentCount is int liveAgents)
                {
                    s.LiveBackgroundAgents = Math.Max(0, liveAgents);
                }
                if (e.Interrupted == true)
                {
                    return ShowInterrupted(s, false);
                }

                var wasDeferred = s.VisibleKind == AgentEventKind.Idle;
                var hadTasks = s.HadLiveBackgroundTasks;
                var tasksDrained = false;
                if (e.BackgroundTaskCount is int tasks)
                {
                    s.HadLiveBackgroundTasks = tasks > 0;
                    // A done is announced only when completion had already been shown, the
                    // previous stop had reported live tasks, and this stop reports zero tasks.
                    tasksDrained = wasDeferred && hadTasks && tasks == 0;
                }

                if (e.BackgroundAgentCount is int agents)
                {
                    var teammates = Math.Max(0, e.BackgroundTeammateCount ?? 0);
                    // Pending ids are kept only while teammates are reported. In that case the
                    // session stays Running until those ids stop.
                    if (teammates == 0)
                    {
                        s.PendingAgentIds.Clear();
                    }
                    s.PendingAnonymous = 0;
                    s.DoneDeferred = false;
                    // Negative shell counts are treated as zero. Any live agent or shell keeps the
                    // session Running.
                    if (agents + Math.Max(e.BackgroundShellCount ?? 0, 0) > 0)
                    {
                        return Show(s, AgentEventKind.Working);
                    }
                    if (teammates > 0 && s.PendingAgentIds.Count > 0)
                    {
                        s.DoneDeferred = true;
                        return Show(s, AgentEventKind.Working);
                    }
                    return Show(s, AgentEventKind.Idle) with
                    {
                        AnnounceDone = tasksDrained,
                    };
                }

                // Without agent counters, a pending subagent defers completion until the last one
                // stops.
                if (s.PendingCount > 0)
                {
                    s.DoneDeferred = true;
                    return Show(s, AgentEventKind.Working);
                }
                return Show(s, AgentEventKind.Idle) with
                {
                    AnnounceDone = tasksDrained,
                };

            case AgentEventKind.Ended:
                // An interrupted turn never surfaced a status of its own, so it must not count as one.
                var shownNonIdleStatus = !s.InterruptedTurn &&
                    s.VisibleKind is not null and not AgentEventKind.Started;
                var visibleMessage = s.Failed ? s.Message : null;
                _sessions.Remove(s.Key);
                return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Ended, visibleMessage, false)
                {
                    Failed = s.Failed,
                    EndedWithoutTurn = !shownNonIdleStatus,
                };

            default:
                return Swallow(s);
        }
    }

    private static TrackerResult Swallow(Session s) =>
        new(s.Key, s.Cwd, null, null, false);

    private static TrackerResult Show(Session s, AgentEventKind kind, string? message = null)
    {
        s.VisibleKind = kind;
        // Completed never carries a message.
        s.Message = kind == AgentEventKind.Idle ? null : message;
        s.Failed = false;
        s.InterruptedTurn = false;
        s.RelightCandidates.Clear();
        ClearPause(s);
        return new TrackerResult(s.Key, s.Cwd, kind, s.Message, false);
    }

    private static TrackerResult ShowPaused(Session s, string? message)
    {
        s.VisibleKind = AgentEventKind.Working;
        s.Message = string.IsNullOrWhiteSpace(message) ? null : message;
        s.Failed = false;
        s.Paused = true;
        s.RelightCandidates.Clear();
        // The visible kind stays Running while paused. The pause is carried separately by the
        // Paused flag.
        return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Working, s.Message, false, Paused: true);
    }

    private static TrackerResult ResumeFromPause(Session s)
    {
        if (!s.InterruptedTurn)
        {
            return Show(s, AgentEventKind.Working);
        }
        return ShowAfterInterrupt(s, AgentEventKind.Working);
    }

    /// <summary>
    /// Drops the pause flag and its candidate sets together. One without the other is how a session could
    /// report normally again while still treating follow-up errors as part of the old pause.
    /// </summary>
    private static void ClearPause(Session s)
    {
        s.Paused = false;
        s.LimitedAgentIds.Clear();
        s.ResumeCandidates.Clear();
    }

    /// <summary>
    /// Clears the pending work set. The session goes idle, unless background agents survive the
    /// interrupt, in which case it stays running while any of them are still live.
    /// </summary>
    private static TrackerResult ShowInterrupted(Session s, bool backgroundAgentsSurvive)
    {
        s.PendingAgentIds.Clear();
        s.PendingAnonymous = 0;
        s.DoneDeferred = false;
        s.HadLiveBackgroundTasks = false;
        if (!backgroundAgentsSurvive)
        {
            return Show(s, AgentEventKind.Started);
        }
        // When background agents survive, the session shows Running only if the last stop reported
        // some live agents.
        return ShowAfterInterrupt(s, s.LiveBackgroundAgents > 0 ? AgentEventKind.Working : AgentEventKind.Started);
    }

    private static bool TryRelightAfterInterrupt(Session s, string? agentId)
    {
        // Relighting needs all of these: an interrupted turn currently showing Idle, background
        // counts seen at least once in this session, and an agent id that has not already stopped.
        // A missing id never relights.
        if (!s.InterruptedTurn || s.VisibleKind != AgentEventKind.Started || !s.SawBackgroundCounts ||
            agentId is null || s.StoppedAgentIds.Contains(agentId))
        {
            return false;
        }
        // HashSet.Add returns false when the id is already present. So the first event from an
        // agent only records it as a candidate, and only a second event from the same agent
        // relights the session. A lone stray event therefore never brings an interrupted session
        // back to running.
        return !s.RelightCandidates.Add(agentId);
    }

    private static TrackerResult ShowAfterInterrupt(Session s, AgentEventKind kind)
    {
        var result = Show(s, kind);
        // InterruptedTurn is set after Show, because Show clears it.
        s.InterruptedTurn = true;
        return result;
    }

    private static TrackerResult ShowFailed(Session s, string? message)
    {
        // A failure is shown with the Completed kind and the Failed flag set. AcknowledgeFailures
        // later clears the flag and keeps the kind.
        s.VisibleKind = AgentEventKind.Idle;
        s.Message = message;
        s.Failed = true;
        s.InterruptedTurn = false;
        ClearPause(s);
        return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Idle, message, false, Failed: true);
    }

    /// <summary>
    /// The session identity events correlate on: session_id when present, otherwise the normalized cwd.
    /// </summary>
    private static string SessionKeyFor(AgentStatusEvent e)
    {
        if (!string.IsNullOrWhiteSpace(e.SessionId))
        {
            // The null-forgiving operator is justified because IsNullOrWhiteSpace has already
            // ruled out null.
            return e.SessionId!;
        }
        // With no session id and no cwd, the key falls back to the normalized empty path, so all
        // such events share one session.
        return WorkspacePathMatcher.Normalize(e.Cwd ?? "");
    }

    private Session Touch(string key)
    {
        // Each touch stamps the session with a rising counter, and eviction picks the lowest
        // stamp, so the dictionary's enumeration order is never relied on.
        if (_sessions.TryGetValue(key, out var existing))
        {
            existing.LastTouched = ++_touchCounter;
            return existing;
        }
        if (_sessions.Count >= MaxSessions)
        {
            // The session with the lowest touch stamp is the least recently used one.
            _sessions.Remove(_sessions.Values.MinBy(s => s.LastTouched)!.Key);
        }
        var session = new Session { Key = key, LastTouched = ++_touchCounter };
        _sessions[key] = session;
        return session;
    }

    public readonly record struct SessionSnapshot(
        string SessionKey,
        string Cwd,
        AgentEventKind? VisibleKind,
        string? Message,
        bool Failed = false,
        bool Paused = false);

    /// <summary>
    /// Result of applying one event. <see cref="VisibleKind"/> is null when nothing the user (or a
    /// native client's OS banner) should react to changed.
    /// </summary>
    public readonly record struct TrackerResult(
        string SessionKey,
        string Cwd,
        AgentEventKind? VisibleKind,
        string? Message,
        bool BecameWaiting,
        bool AnnounceDone = false,
        bool Failed = false,
        bool EndedWithoutTurn = false,
        bool Paused = false);

    private sealed class Session
    {
        public required string Key { get; init; }
        public long LastTouched;
        public string Cwd = "";
        public AgentEventKind? VisibleKind;
        public string? Message;
        public bool Failed;
        /// <summary>
        /// Pending subagents that carried an agent id.
        /// </summary>
        public readonly HashSet<string> PendingAgentIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Pending subagents whose start carried no agent id: subtracted on each stop, cleared on each
        /// new turn.
        /// </summary>
        public int PendingAnonymous;
        /// <summary>
        /// The turn ended while subagents were still pending; completion is shown once the last one
        /// stops.
        /// </summary>
        public bool DoneDeferred;

        /// <summary>
        /// The last Stop reported live background tasks.
        /// </summary>
        public bool HadLiveBackgroundTasks;

        /// <summary>
        /// Background agents the last Stop reported as still running.
        /// </summary>
        public int LiveBackgroundAgents;

        /// <summary>
        /// Some event from this session carried a background agent count.
        /// </summary>
        public bool SawBackgroundCounts;

        /// <summary>
        /// The turn was interrupted while background work may survive; cleared by the next ordinary
        /// status change.
        /// </summary>
        public bool InterruptedTurn;

        /// <summary>
        /// The agent whose permission request put a prompt on screen; cleared once that agent moves on.
        /// </summary>
        public string? PromptingAgentId;
        /// <summary>
        /// Agent ids seen once after an interrupt; a second event from the same agent relights the
        /// session (see <see cref="TryRelightAfterInterrupt"/>).
        /// </summary>
        public readonly HashSet<string> RelightCandidates = new(StringComparer.Ordinal);
        /// <summary>
        /// Agent ids whose subagent has stopped; they never relight the session.
        /// Recycled wholesale at <see cref="MaxStoppedAgentIds"/>.
        /// </summary>
        public readonly HashSet<string> StoppedAgentIds = new(StringComparer.Ordinal);
        /// <summary>
        /// The session is out of usage (a 429/overload); see <see cref="LimitedAgentIds"/>.
        /// </summary>
        public bool Paused;
        /// <summary>
        /// The agents whose usage-limit failure caused the current pause. Cleared wholesale with
        /// <see cref="Paused"/>: a later pause's agents never belonged to an earlier one.
        /// </summary>
        public readonly HashSet<string> LimitedAgentIds = new(StringComparer.Ordinal);
        /// <summary>
        /// <see cref="LimitedAgentIds"/> agents seen running once since the pause; a second sighting of
        /// the same agent resumes the session.
        /// </summary>
        public readonly HashSet<string> ResumeCandidates = new(StringComparer.Ordinal);

        /// <summary>
        /// This counts pending work both with and without agent ids.
        /// </summary>
        public int PendingCount => PendingAgentIds.Count + PendingAnonymous;
    }
}
