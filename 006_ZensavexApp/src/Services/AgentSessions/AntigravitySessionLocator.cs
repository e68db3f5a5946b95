using Zensavex.Application.Services;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// The Antigravity locator. Antigravity keeps no session the app can resume: its tabs are keyed by
/// tab-slot markers (<see cref="AiHarness.AntigravityTabSessionPrefix"/>), which are never resumable,
/// so there is no newest session to find for a worktree.
/// </summary>
public sealed class AntigravitySessionLocator : IAgentSessionLocator
{
    public string HarnessKind => "antigravity";

    public Task<AgentSessionRef?> FindLatestAsync(
        string worktreePath,
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<AgentSessionRef?>(null);
}
