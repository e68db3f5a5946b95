using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Coordinates the provider-agnostic upstream-issue status prompt: choosing the
/// target issue, supplying the prompt's state, reading and persisting the
/// per-surface opt-in decision, and applying the user's chosen transition.
/// </summary>
public interface IIssueStatusService
{
    /// <summary>
    /// The tracked issue with the given id to offer a status change for, or null
    /// when there is no actionable target.
    /// </summary>
    Task<IssueStatusTarget> FindTargetByIssueIdAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The issue a worktree should offer a status change for, or null when no
    /// matching issue exists.
    /// </summary>
    Task<IssueStatusTarget> FindTargetForWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the stored opt-in decision, keyed by both surface and account, so one account can
    /// decide differently per surface.
    /// </summary>
    Task<IssueStatusPromptDecision> GetDecisionAsync(IssueStatusSurface surface, Guid integrationAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the decision under the same surface and account key that GetDecisionAsync and
    /// TryAutoApplyAsync read.
    /// </summary>
    Task SetDecisionAsync(IssueStatusSurface surface, Guid integrationAccountId, IssueStatusPromptDecision decision, CancellationToken cancellationToken = default);

    /// <summary>Refetches the issue's current state and its available options.</summary>
    Task<IssueStatusSnapshot> GetOptionsAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>Applies one chosen option through the provider.</summary>
    Task ApplyAsync(Guid issueId, IssueStatusOption option, CancellationToken cancellationToken = default);

    /// <summary>
    /// Evaluates the current issue's state and applies a status change automatically
    /// when the surface's decision allows it.
    /// </summary>
    Task<IssueStatusAutoApplyResult> TryAutoApplyAsync(IssueStatusSurface surface, Guid issueId, CancellationToken cancellationToken = default);
}
