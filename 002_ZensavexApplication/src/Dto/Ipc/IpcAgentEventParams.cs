using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Wire payload for an <c>agent.event</c> RPC — fired by the running Zensavex
/// instance once per lifecycle event delivered by Claude Code's hook system
/// (or the in-process shell-integration scanner).
///
/// From the receiver's perspective the fields below are the canonical set;
/// raw fields that Claude Code emits (`session_id`, `transcript_path`) are
/// surfaced as dedicated nullable params because they aren't reachable from
/// any caller-supplied alternative. Per the project's "no envvar inputs from
/// the caller" rule, identity comes *only* from this payload, not from any
/// spawn-time env var.
/// </summary>
/// <param name="Kind">Lifecycle stage being announced.</param>
/// <param name="Cwd">Real working directory of the agent — the <c>cwd</c>
/// field Claude Code includes in every hook payload.</param>
/// <param name="Message">Human-readable label: tool name on <see
/// cref="AgentEventKind.ToolUse"/> (also heartbeat-implied in
/// <see cref="AgentEventKind.Heartbeat"/>), prompt preview on
/// <see cref="AgentEventKind.Prompt"/>.</param>
/// <param name="SessionId">Optional Claude Code session UUID. Surfaced on
/// SessionStart events for the merge pass in <c>AgentCoordinator</c>; null
/// on payloads from non-Claude-Code scanners.</param>
/// <param name="TranscriptPath">Optional absolute path to Claude Code's
/// session transcript file. Null for non-Claude-Code scanners (e.g.
/// the shell-integration agent).</param>
/// <param name="EffortLevel">Optional Claude Code effort level
/// (<c>low</c>/<c>medium</c>/<c>high</c>).</param>
/// <param name="AgentId">Optional Claude Code sub-agent UUID. Null on
/// top-level session events.</param>
/// <param name="AgentType">Optional Claude-Code sub-agent role name
/// (e.g. <c>Explore</c>, <c>general-purpose</c>). Null on top-level
/// session events.</param>
/// <param name="BackgroundAgentCount">Optional count of background
/// (<c>run_in_background</c>) sub-agents currently running in the same
/// session. Null when the source doesn't report it.</param>
/// <param name="AgentKind">Optional high-level agent label, distinct from
/// <see cref="AgentType"/>. Used when an external scanner has classified the
/// agent's identity differently from the Claude-Code subagent taxonomy
/// (e.g. a shell-integration detector reporting a generic <c>Shell</c>
/// agent that has no Claude-Code analog).</param>
/// <param name="TabId">Optional Zensavex terminal-tab GUID. Set for shell-
/// integration / scanned agents that need to land on a specific pre-existing
/// tab; null on Claude-Code events.</param>
/// <param name="NotificationType">Optional sub-kind for
/// <see cref="AgentEventKind.Notification"/> events. Values come from CC's
/// <c>notification_type</c> field — <c>idle_prompt</c>, <c>permission_prompt</c>,
/// <c>auth_success</c>, <c>elicitation_dialog</c>, etc.</param>
/// <param name="BackgroundTaskCount">Optional count of background tasks
/// (Monitor watchers and <c>run_in_background</c> shells) the model has
/// armed but hasn't killed. Distinct from
/// <see cref="BackgroundAgentCount"/> (background sub-agents).</param>
/// <param name="Error">Optional stable error identifier on
/// <see cref="AgentEventKind.StopFailure"/>, e.g. <c>rate_limit</c>,
/// <c>authentication_failed</c>, <c>billing_error</c>,
/// <c>invalid_request</c>, <c>server_error</c>,
/// <c>max_output_tokens</c>, <c>unknown</c>.</param>
/// <param name="ErrorMessage">Optional human-readable error message on
/// <see cref="AgentEventKind.StopFailure"/>. Use as a hover/details string;
/// do NOT pattern-match against it (its format is unstable).</param>
/// <param name="Interrupted">Optional flag on
/// <see cref="AgentEventKind.SubagentStop"/>: <c>true</c> when the sub-agent
/// was cancelled mid-flight (user pressed escape, parent aborted) and
/// <c>false</c> on a normal completion.</param>
/// <param name="BackgroundShellCount">Optional count of background shells
/// (<c>run_in_background</c> Bash commands) the model has armed. Distinct
/// from <c>BackgroundAgentCount</c> (sub-agents) and
/// <c>BackgroundTaskCount</c> (Monitors).</param>
/// <param name="NestedInSessionId">Optional Claude Code session UUID for
/// a Task-dispatched sub-agent that should be nested under its parent
/// session, matching the <c>&lt;id&gt;@&lt;NestedInSessionId&gt;</c>
/// pattern. Null on top-level sessions and synthetic / Stop-only-recognition
/// Subagent rows that don't carry a parent.</param>
/// <param name="RunId">Optional, opaque run identifier minted by the spawning
/// Zensavex instance (a GUID as a string) and propagated to the spawn child via
/// <c>ZENSAVEX_RUN_ID</c>. <c>zensavex agent notify</c> reads <c>ZENSAVEX_RUN_ID</c>
/// and sets this field so the receiver can tell events from another install's
/// spawn child apart from its own. Null on agent-event sources that aren't
/// <c>zensavex agent notify</c> (e.g. shell-integration scanners, external hook
/// installs).</param>
/// <param name="RunExec">Companion to <see cref="RunId"/>: the canonical
/// path of the spawning Zensavex executable. Null when the caller's run id is
/// null.</param>
public sealed record IpcAgentEventParams(
    AgentEventKind Kind,
    String Cwd,
    String? Message = null,
    String? SessionId = null,
    String? TranscriptPath = null,
    String? EffortLevel = null,
    String? AgentId = null,
    String? AgentType = null,
    Int32? BackgroundAgentCount = null,
    String? AgentKind = null,
    String? TabId = null,
    String? NotificationType = null,
    Int32? BackgroundTaskCount = null,
    String? Error = null,
    String? ErrorMessage = null,
    Boolean? Interrupted = null,
    Int32? BackgroundShellCount = null,
    String? NestedInSessionId = null,
    String? RunId = null,
    String? RunExec = null);
