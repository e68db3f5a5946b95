namespace Zensavex.Application.Dto;

/// <summary>The harness-launch facts the workspace hands the frontend after a
/// successful create/open, so the PTY can be spawned. <c>HarnessKind</c>
/// selects the harness-specific arg shape in the Desktop launcher; a
/// <c>cloud</c> workspace carries its session id in <c>CloudSessionId</c>.
/// Derived from the workspace's task and its parent project's settings, then
/// narrowed by the per-task picker (§12).</summary>
/// <param name="HarnessKind">The task's agent: "claude" or "codex".</param>
/// <param name="Command">The harness executable (e.g. "claude", "claude-code")
/// or the bundled in-house agent's sentinel ("zensavex-in-house").</param>
/// <param name="CloudSessionId">The cloud session id the
/// <c>--remote create</c> adapter returned at create time, or null for a
/// local-cwd launch.</param>
/// <param name="ClaudeProfileId">The resolved Claude Code profile (§4.6). The
/// Desktop launcher injects the profile's workspace-local config dir
/// (CLAUDE_CONFIG_DIR) plus any non-empty overlay vars into the PTY env
/// for Claude tasks. Null when the task's agent is not claude.</param>
public sealed record WorkspaceLaunchSpec(
    string HarnessKind,
    string Command,
    string? CloudSessionId = null,
    Guid? ClaudeProfileId = null);
