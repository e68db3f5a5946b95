using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.AgentStatus;

/// <summary>
/// Folds raw Claude hook events into a per-session status for the sidebar (idle, working,
/// waiting for the user, done, ended) and decides when a finished turn is announced.
/// Sub-agents are tracked by their ids where the events carry one and by a plain count
/// otherwise, so a Stop that arrives while sub-agents are still pending does not show the
/// session as done too early.
/// </summary>
public sealed class AgentSessionStatusTracker
{
    /// <summary>
    /// How many sessions are remembered at once. At <see cref="MaxSessions"/> the least
    /// recently touched entry goes first.
    /// </summary>
    public const int MaxSessions = 64;

    /// <summary>
    /// One bucket per Claude session. Events without a session id fall back to their
    /// normalized working directory.
    /// </summary>
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    public readonly record struct TrackerResult(
        string SessionKey,
        string Cwd,
        AgentEventKind? VisibleKind,
        string? Message,
        bool BecameWaiting,
        bool AnnounceDone = false,
        bool Failed = false,
        bool EndedWithoutTurn = false);

    public readonly record struct SessionSnapshot(string SessionKey, string Cwd, AgentEventKind? VisibleKind, string? Message, bool Failed = false);

    /// <summary>Every tracked session's last state, for callers that need to know whether ANY
    /// session is waiting.</summary>
    public IEnumerable<SessionSnapshot> Snapshots =>
        _sessions.Values.Select(s => new SessionSnapshot(s.Key, s.Cwd, s.VisibleKind, s.Message, s.Failed));

    /// <summary>Drops the state for the given sessions.</summary>
    public void Forget(IEnumerable<string> sessionKeys)
    {
        foreach (var key in sessionKeys)
        {
            _sessions.Remove(key);
        }
    }

    /// <summary>
    /// Clears <c>Failed</c> — and the failure message — for each given still-tracked session,
    /// without forgetting it. A session with no tracked state is a no-op.
    /// </summary>
    public void AcknowledgeFailures(IEnumerable<string> sessionKeys)
    {
        foreach (var key in sessionKeys)
        {
            // A session that isn't failed keeps its message, for example a Waiting prompt.
            if (_sessions.TryGetValue(key, out var s) && s.Failed)
            {
                s.Failed = false;
                s.Message = null;
            }
        }
    }

    /// <summary>
    /// Esc / ctrl+c. Only a session that is working or waiting has anything to interrupt;
    /// backgrounded sub-agents survive the killed turn, so their work stays visible.
    /// </summary>
    public TrackerResult? MarkInterrupted(string sessionKey)
    {
        if (!_sessions.TryGetValue(sessionKey, out var s) ||
            s.VisibleKind is not (AgentEventKind.Active or AgentEventKind.Waiting))
        {
            return null;
        }
        // Touch also marks the entry as the most recently touched.
        Touch(sessionKey); // recency, so an interrupt keeps the session off the eviction list
        return ShowInterrupted(s, backgroundAgentsSurvive: true);
    }

    /// <summary>
    /// Folds one hook event into its session and says what the session's status should now
    /// show. The returned key is the slot this session's state lives in: the session id, or
    /// the normalized working directory while no id is known.
    /// </summary>
    public TrackerResult Apply(AgentStatusEvent e)
    {
        var key = SessionKeyFor(e);
        // Touch runs before any other check, so even a swallowed event refreshes recency and can
        // evict the oldest session.
        var s = Touch(key);
        if (s.Cwd.Length == 0 && !string.IsNullOrWhiteSpace(e.Cwd))
        {
            // The working directory is filled only when empty, so a sub-agent's empty value can't
            // blank out one already known.
            s.Cwd = e.Cwd; // subagent events send an empty cwd
        }
        if (e.BackgroundAgentCount is not null)
        {
            s.SawBackgroundCounts = true;
        }

        switch (e.Kind)
        {
            case AgentEventKind.SubagentStart:
                if (e.AgentId is { } startId)
                {
                    s.PendingAgentIds.Add(startId);
                }
                else
                {
                    s.PendingAnonymous++;
                }
                // The sub-agent is counted as pending above before this check, so the SubagentStop
                // that empties the pending set can restore Done.
                if (s.VisibleKind == AgentEventKind.Done)
                {
                    // A sub-agent started after the turn already showed Done: back to working,
                    // and the next SubagentStop that empties the pending set restores Done.
                    s.DoneDeferred = true;
                    return Show(s, AgentEventKind.Active, message: null);
                }
                if (TryRelightAfterInterrupt(s, e.AgentId))
                {
                    return ShowAfterInterrupt(s, AgentEventKind.Active);
                }
                return Swallow(s);

            case AgentEventKind.SubagentStop:
                if (e.AgentId is { } stopId)
                {
                    s.PendingAgentIds.Remove(stopId);
                    s.RelightCandidates.Remove(stopId);
                    // Wholesale clearing keeps the set bounded at MaxStoppedAgentIds. Once it is
                    // cleared, an earlier stopped agent could again relight an interrupted
                    // session.
                    if (s.StoppedAgentIds.Count >= MaxStoppedAgentIds)
                    {
                        s.StoppedAgentIds.Clear();
                    }
                    s.StoppedAgentIds.Add(stopId);
                }
                else if (s.PendingAnonymous > 0)
                {
                    s.PendingAnonymous--;
                }

                if (e.BackgroundAgentCount is { } decrementCount)
                {
                    // A SubagentStop's count still includes the agent that is stopping, so one is
                    // taken off. The result only ever lowers the remembered count: a stale stop
                    // can't raise it. For example, with 3 remembered and a count of 2 on the stop,
                    // 1 agent is left live.
                    s.LiveBackgroundAgents = Math.Min(s.LiveBackgroundAgents, Math.Max(0, decrementCount - 1));
                }

                // PendingCount is checked after this stop's id or anonymous count has been
                // removed, so the last pending sub-agent is the one that restores Done.
                if (s.DoneDeferred && s.PendingCount == 0)
                {
                    // No announcement on resume: this Done merely restores what the Stop
                    // already showed.
                    s.DoneDeferred = false;
                    s.VisibleKind = AgentEventKind.Done;
                    s.Message = null;
                    s.Failed = false;
                    return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Done, null, BecameWaiting: false);
                }

                // A count of 1 on this stop means the stopping agent was the last live one. This
                // only applies while the session shows working because of an interrupt that a
                // background agent survived.
                if (s.InterruptedTurn && s.VisibleKind == AgentEventKind.Active && e.BackgroundAgentCount is { } liveCount && liveCount <= 1)
                {
                    // The last background agent kept alive after an interrupt has stopped.
                    return ShowAfterInterrupt(s, AgentEventKind.Idle);
                }

                return Swallow(s);

            default:
                {
                    // Waiting is let through even with an agent id, because a sub-agent asking for
                    // permission still needs the user.
                    if (e.AgentId is not null && e.Kind != AgentEventKind.Waiting)
                    {
                        // Events from inside a sub-agent don't describe the root turn.
                        if (e.Kind == AgentEventKind.Active && TryRelightAfterInterrupt(s, e.AgentId))
                        {
                            return ShowAfterInterrupt(s, AgentEventKind.Active);
                        }
                        return Swallow(s);
                    }
                    // Only root-turn events update the working directory; sub-agent events never
                    // overwrite it.
                    if (e.AgentId is null && !string.IsNullOrWhiteSpace(e.Cwd))
                    {
                        s.Cwd = e.Cwd;
                    }

                    switch (e.Kind)
                    {
                        case AgentEventKind.Idle:
                            // Idle resets all per-turn sub-agent and background bookkeeping, so
                            // nothing from an earlier turn leaks into the next one.
                            s.PendingAgentIds.Clear();
                            s.PendingAnonymous = 0;
                            s.DoneDeferred = false;
                            s.HadLiveBackgroundTasks = false;
                            s.LiveBackgroundAgents = 0;
                            s.StoppedAgentIds.Clear();
                            return Show(s, AgentEventKind.Idle, null);

                        case AgentEventKind.Active:
                            s.DoneDeferred = false;
                            return Show(s, AgentEventKind.Active, null);

                        case AgentEventKind.Waiting:
                            if (AgentNotificationTypes.Classify(e.NotificationType) == AgentNotificationClass.Ignored)
                            {
                                return Swallow(s);
                            }

                            // This is read before Show overwrites VisibleKind. A repeated Waiting
                            // therefore refreshes the message without reporting the session as
                            // newly waiting.
                            var becameWaiting = s.VisibleKind != AgentEventKind.Waiting;
                            var waitingResult = Show(s, AgentEventKind.Waiting, e.Message);
                            return waitingResult with { BecameWaiting = becameWaiting };

                        case AgentEventKind.Done:
                            if (!string.IsNullOrWhiteSpace(e.Error))
                            {
                                s.DoneDeferred = false;
                                // The background task state is still recorded on a failed Stop, so
                                // a later clean Stop can decide whether to announce.
                                if (e.BackgroundTaskCount is { } failedBashRunning)
                                {
                                    s.HadLiveBackgroundTasks = failedBashRunning > 0;
                                }
                                return ShowFailed(s, string.IsNullOrWhiteSpace(e.ErrorMessage) ? null : e.ErrorMessage);
                            }
                            if (e.BackgroundAgentCount is { } stopLive)
                            {
                                s.LiveBackgroundAgents = Math.Max(0, stopLive);
                            }
                            // A Stop flagged as interrupted drops straight to Idle. The live agent
                            // count was stored just above.
                            if (e.Interrupted is true)
                            {
                                return ShowInterrupted(s, backgroundAgentsSurvive: false);
                            }

                            var wasAnnouncing = s.VisibleKind == AgentEventKind.Done;
                            var hadLiveTasks = s.HadLiveBackgroundTasks;
                            var announceDone = false;
                            if (e.BackgroundTaskCount is { } running)
                            {
                                s.HadLiveBackgroundTasks = running > 0;
                                // Done is announced only on a second Stop: the session already
                                // showed Done, the previous Stop reported live background tasks,
                                // and this Stop reports none. That marks the background work
                                // finishing after the turn itself did.
                                announceDone = wasAnnouncing && hadLiveTasks && running == 0;
                            }

                            if (e.BackgroundAgentCount is { } agentRunning)
                            {
                                // The Stop's own counts are authoritative: stale pending
                                // sub-agents can't be waited out forever.
                                s.PendingAgentIds.Clear();
                                s.PendingAnonymous = 0;
                                s.DoneDeferred = false;
                                // A missing shell count counts as zero, and a negative one is
                                // clamped so it can't cancel out running agents. The session shows
                                // Done only when no agents and no shells are still running.
                                if (agentRunning + Math.Max(0, e.BackgroundShellCount ?? 0) <= 0)
                                {
                                    var doneResult = Show(s, AgentEventKind.Done, message: null);
                                    return doneResult with { AnnounceDone = announceDone };
                                }
                                return Show(s, AgentEventKind.Active, message: null);
                            }

                            // With no counts on the Stop, Done waits until the locally tracked
                            // sub-agents stop.
                            if (s.PendingCount > 0)
                            {
                                s.DoneDeferred = true;
                                return Show(s, AgentEventKind.Active, message: null);
                            }

                            var finished = Show(s, AgentEventKind.Done, message: null);
                            return finished with { AnnounceDone = announceDone };

                        case AgentEventKind.Ended:
                            {
                                // A session that ends while idle or never shown reports
                                // EndedWithoutTurn. A session interrupted back to Idle still
                                // counts as having had a turn.
                                var hadTurn = s.InterruptedTurn ||
                                              (s.VisibleKind is { } lastKind && lastKind != AgentEventKind.Idle);
                                // The failure state is read before the entry is removed, so the
                                // Ended result can still carry the failure message.
                                var failed = s.Failed;
                                var failureMessage = failed ? s.Message : null;
                                // Ended removes the entry outright. A later event under the same
                                // key starts a fresh session.
                                _sessions.Remove(s.Key);
                                return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Ended, failureMessage, BecameWaiting: false,
                                    Failed: failed, EndedWithoutTurn: !hadTurn);
                            }

                        default:
                            return Swallow(s);
                    }
                }
        }
    }

    private static TrackerResult Swallow(Session s)
    {
        // VisibleKind: null — nothing new to show.
        return new TrackerResult(s.Key, s.Cwd, VisibleKind: null, Message: null, BecameWaiting: false);
    }

    private static TrackerResult Show(Session s, AgentEventKind kind, string? message)
    {
        s.VisibleKind = kind;
        // Only Waiting keeps a message. Every other shown kind clears it, and clears any failure
        // along with the interrupt marker.
        s.Message = kind == AgentEventKind.Waiting ? message : null;
        s.Failed = false;
        s.InterruptedTurn = false;
        s.RelightCandidates.Clear();
        return new TrackerResult(s.Key, s.Cwd, kind, s.Message, BecameWaiting: false);
    }

    /// <summary>
    /// Esc / ctrl+c: any pending sub-agent work is moot, and the DoneDeferred marker from the
    /// killed turn must not survive into a later turn.
    /// </summary>
    private static TrackerResult ShowInterrupted(Session s, bool backgroundAgentsSurvive)
    {
        s.PendingAgentIds.Clear();
        s.PendingAnonymous = 0;
        s.DoneDeferred = false;
        s.HadLiveBackgroundTasks = false;
        if (!backgroundAgentsSurvive)
        {
            return Show(s, AgentEventKind.Idle, message: null);
        }
        // A backgrounded sub-agent outlives the killed turn, so it keeps the session working.
        return ShowAfterInterrupt(s, s.LiveBackgroundAgents > 0 ? AgentEventKind.Active : AgentEventKind.Idle);
    }

    // Bound on the stopped-ids set so it can't grow for the whole run.
    private const int MaxStoppedAgentIds = 512;

    /// <summary>
    /// Whether a sub-agent event after an interrupt should bring the session back to working:
    /// only for an idle, interrupted session that has reported background counts, for an agent
    /// that hasn't already stopped and was already a relight candidate.
    /// </summary>
    private static bool TryRelightAfterInterrupt(Session s, string? agentId)
    {
        if (!s.InterruptedTurn ||
            s.VisibleKind != AgentEventKind.Idle ||
            !s.SawBackgroundCounts ||
            agentId is null ||
            s.StoppedAgentIds.Contains(agentId))
        {
            return false;
        }
        // HashSet.Add returns false when the id is already a candidate, so relighting needs a
        // second event from the same agent after the interrupt: the first one only records it, and
        // only a repeat brings the session back to working.
        return !s.RelightCandidates.Add(agentId);
    }

    private static TrackerResult ShowAfterInterrupt(Session s, AgentEventKind kind)
    {
        // Show() clears the interrupt flag; put it back.
        var result = Show(s, kind, null);
        // The flag must stay set so a later sub-agent relight or final SubagentStop still sees the
        // session as interrupted.
        s.InterruptedTurn = true;
        return result;
    }

    private static TrackerResult ShowFailed(Session s, string? message)
    {
        // A failed Stop shows as Done with Failed set. It is not deferred for pending sub-agents.
        s.VisibleKind = AgentEventKind.Done;
        s.Message = message;
        s.Failed = true;
        s.InterruptedTurn = false;
        return new TrackerResult(s.Key, s.Cwd, AgentEventKind.Done, message, BecameWaiting: false, Failed: true);
    }

    private static string SessionKeyFor(AgentStatusEvent e)
    {
        // An empty or whitespace id means no conversation, so it takes the id-less fallback
        // like a missing one does.
        if (string.IsNullOrWhiteSpace(e.SessionId))
        {
            // A null working directory normalizes like an empty one, so all such events share a
            // single fallback slot.
            return WorkspacePathMatcher.Normalize(e.Cwd ?? "");
        }
        return e.SessionId;
    }

    // Rising stamp handed out on every touch.
    private long _touchCounter;

    // Every event stamps its session with a rising counter, so the smallest stamp is the
    // stalest session at eviction time.
    private Session Touch(string key)
    {
        if (_sessions.Remove(key, out var s))
        {
            _sessions[key] = s;
            s.LastTouched = ++_touchCounter;
            return s;
        }
        // Eviction happens only when a new key is added, never when an existing one is re-touched,
        // so the count never goes over MaxSessions.
        if (_sessions.Count >= MaxSessions)
        {
            _sessions.Remove(_sessions.Values.MinBy(x => x.LastTouched)!.Key);
        }
        var fresh = new Session { Key = key, LastTouched = ++_touchCounter };
        _sessions[key] = fresh;
        return fresh;
    }

    private sealed class Session
    {
        public required string Key { init; get; }
        public long LastTouched;
        public string Cwd = "";
        public AgentEventKind? VisibleKind;
        public string? Message;
        public bool Failed;

        /// <summary>
        /// Sub-agents started without an agent id and not yet stopped.
        /// </summary>
        public int PendingAnonymous;

        /// <summary>
        /// Ids of sub-agents started but not yet stopped. Together with
        /// <see cref="PendingAnonymous"/> they make up <see cref="PendingCount"/>.
        /// </summary>
        public readonly HashSet<string> PendingAgentIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Ids of sub-agents already stopped; such an agent can't relight the session after
        /// an interrupt.
        /// </summary>
        public readonly HashSet<string> StoppedAgentIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Sub-agent ids seen since the last shown state that may relight an interrupted
        /// session.
        /// </summary>
        public readonly HashSet<string> RelightCandidates = new(StringComparer.Ordinal);

        /// <summary>
        /// Set when a Stop arrived while sub-agents were still pending (or a sub-agent started
        /// after Done); the SubagentStop that empties the pending set then restores Done.
        /// </summary>
        public bool DoneDeferred;

        /// <summary>
        /// Did the last Stop report any background task still running?
        /// </summary>
        public bool HadLiveBackgroundTasks;

        /// <summary>
        /// How many background agents the session last reported running.
        /// </summary>
        public int LiveBackgroundAgents;

        /// <summary>Whether any event of this session has carried a background agent count.</summary>
        public bool SawBackgroundCounts;

        /// <summary>
        /// Set only by ShowAfterInterrupt; cleared by any plain Show or ShowFailed.
        /// </summary>
        public bool InterruptedTurn;

        public int PendingCount => PendingAgentIds.Count + PendingAnonymous;
    }
}
