using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Creates a Claude on the web ("ultraplan") planning session for a repository and fetches
/// the plan when done (see <c>docs/research/ultraplan.md</c>, item 7.5). Unlike the
/// agent-protocol-v1 harness, this is not a change surface that emits lifecycle events over
/// IPC — it shells out to the <c>claude</c> CLI and polls the cloud API. Local settings are
/// read from the same per-profile config placement the harness uses
/// (<c>ClaudeConfigPlacement</c>); the web session runs in Anthropic's cloud against the
/// repo's remote, so no local worktree is required.
/// </summary>
public interface IClaudeCloudSessionLauncher
{
    /// <summary>
    /// Runs a non-interactive <c>claude --remote …</c> invocation against the repository's
    /// origin remote, returning the new session's id and web URL once the CLI prints them
    /// (seconds). Only the brief-creation API call and its 60–90s "ultraplanning" window live
    /// here; the plan itself is delivered separately via the <c>zensavex://ultraplan/land</c>
    /// callback and a browser poll from the review surface.
    /// <paramref name="claudeConfigDir"/>, when set, overrides the harness profile for the spawn.
    /// Throws when the CLI cannot be spawned, exits non-zero, or prints no parseable session/url.
    /// </summary>
    Task<CloudSessionRef> CreateAsync(
        string repoPath,
        string description,
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default);
}
