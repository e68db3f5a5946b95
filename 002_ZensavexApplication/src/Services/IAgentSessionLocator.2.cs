/*
 * Contract for finding a worktree's latest agent session, per harness kind, or null.
 */
namespace Zensavex.Application.Services;

public interface IAgentSessionLocator
{
    string HarnessKind { get; }

    Task<AgentSessionRef?> FindLatestAsync(
        string worktreePath,
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default);
}
