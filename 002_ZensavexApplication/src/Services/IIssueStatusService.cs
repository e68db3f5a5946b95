using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

// Orchestrates the post-merge issue status prompt + any explicitly offered
// tracker status change. Owns: idempotency promise storage, option fetch,
// explicit status apply, and the per-surface auto-apply pref read + apply (the
// launch/PR-checkout auto-attempts always consume a single promise
// non-destructively first). Knows which provider an account is bound to;
// ProviderRouter does the actual HTTP.
public interface IIssueStatusService
{
    // Resolves the target for the issue linked to a specific worktree branch.
    // Returns null when no PR/issue link is found or the account can't write.
    Task<IssueStatusTarget?> FindTargetForWorktreeAsync(
        Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The issue-id counterpart of FindTargetForWorktreeAsync, used when no worktree branch is at
    /// hand. A null result likewise means "no target" and is not an error.
    /// </summary>
    Task<IssueStatusTarget?> FindTargetByIssueIdAsync(
        Guid issueId, CancellationToken cancellationToken = default);

    // Reads the stored prompt preference and current promise presence.
    Task<IssueStatusPromptDecision> GetDecisionAsync(
        IssueStatusSurface surface, Guid integrationAccountId,
        CancellationToken cancellationToken = default);

    // Persists the chosen preference. When the decision is the "switch to
    // this prompt's surface" variant, also flips the cross-view mirror AND
    // re-seeds one-shot promises for ALL providers branching off the newly
    // chosen surface — the user just told us "ask me next time I start
    // work", so any pre-existing promise from a prior session would
    // short-circuit the new surface's AutoAttempt.
    Task SetDecisionAsync(
        IssueStatusSurface surface, Guid integrationAccountId,
        IssueStatusPromptDecision decision,
        CancellationToken cancellationToken = default);

    // Fetches the available status options for the issue. `Issue` is always
    // present (identity + ExistingTransitions, the merge prompt's list);
    // `ActionStates` (the inbox action list) comes from the provider's
    // state-definition endpoints and is a guaranteed list — fixed per-provider
    // vocabulary (Issue Lifecycle Gating).
    Task<IssueStatusSnapshot> GetOptionsAsync(
        Guid issueId, CancellationToken cancellationToken = default);

    // Applies the chosen status via ProviderRouter.WriteAsync. Throws on
    // CapabilityNotSupported / validation so the UI can surface a clear error.
    Task ApplyAsync(
        Guid issueId,
        IssueStatusOption option,
        CancellationToken cancellationToken = default);

    // Consumes the existing promise for this issue, fetches options, and if
    // the surface's auto-apply preference maps to exactly one matching word
    // transition (Done-category for merged/launch; Started-category for
    // checkout) applies it without showing the dialog. Returns true when the
    // transition succeeded.
    Task<IssueStatusAutoApplyResult> TryAutoApplyAsync(
        IssueStatusSurface surface,
        Guid issueId,
        CancellationToken cancellationToken = default);
}
