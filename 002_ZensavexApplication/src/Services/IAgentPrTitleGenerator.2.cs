namespace Zensavex.Application.Services;

/// <summary>Runs one of the headless agents to draft a pull request title in Conventional Commits style.</summary>
public interface IAgentPrTitleGenerator
{
    /// <summary>Resolves the harness's agent as an <see cref="AgentTitleGeneratorInfo"/>, or null if the harness is unknown.</summary>
    AgentTitleGeneratorInfo? Resolve(string harnessKind);

    /// <summary>Asks <paramref name="agent"/> for a PR title for an existing branch. A headless (-p) run that blocks until the agent exits — do not call on the UI thread; null on any non-zero exit.</summary>
    Task<string?> GenerateTitleAsync(
        AgentTitleGeneratorInfo agent,
        Guid worktreeId,
        string branchName,
        string baseBranch,
        string? claudeConfigDir = null,
        CancellationToken cancellationToken = default);
}
