namespace Zensavex.Domain.Enums;

/// <summary>
/// What an agent lifecycle event means. <c>Starting</c> is NOT an event kind (AOQ-GAP-007 RESOLVED) — it is derived by folding, from
/// an explicit <see cref="Started"/> emitted after the hook runner's own effects (log seeding) complete, not from an observed PreToolUse.
/// See ADR-0086.
/// </summary>
public enum AgentEventKind
{
    /// <summary>The agent session began. First event of an agent's life; folding this from a never-seen worktree yields <c>Working</c>
    /// (the agent is already producing, per ADR-0089 and AOQ-GAP-007's resolution) after seeding the always-present transcript log.</summary>
    Started = 0,

    /// <summary>The agent is actively working (fires on every PreToolUse).</summary>
    Working = 1,

    /// <summary>The agent has paused and asked a question the human must answer (fires on PermissionRequest/Elicitation).</summary>
    Waiting = 2,

    /// <summary>The agent has finished its reply and is waiting for the next prompt (fires on Stop).</summary>
    Idle = 3,

    /// <summary>The agent session ended (fires on SessionEnd). The spec's "Q" state in ADR-0070.</summary>
    Ended = 4,

    /// <summary>A subagent launched (fires on SubagentStart) — folds the subagent bullet back on (ADR-0090).</summary>
    SubagentStarted = 5,

    /// <summary>A subagent ended (fires on SubagentStop) — folds the subagent bullet off (ADR-0090).</summary>
    SubagentStopped = 6,
}
