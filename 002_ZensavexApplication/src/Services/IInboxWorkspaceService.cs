using Zensavex.Application.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

// Resolves the agent-workspace context behind an inbox issue row: the repository
// the issue's PRs target (the only usable repo link ReviewProcessor carries), the
// dismissing worktree(s) for reload/final-reflection on dismissal, and the
// brief-source issue ref the per-launch brief builds from. The Inbox Issues
// section was the only inbox surface where Create PR / Unactioned had nothing to
// act on; OpenWorkFromIssueAsync now routes the workflow directly from here.
public interface IInboxWorkspaceService
{
    // The repository a brief-backed issue targets: the single linked
    // repository when all open PRs agree, else the repository of the PR that
    // most recently left the issue at Code Review. Null when no PR resolves
    // to an unambiguous single repository (zero PRs, or several repositories
    // with no review evidence) — the caller then degrades to the Issue Inbox.
    Task<Guid?> ResolveRepositoryAsync(Guid issueId, CancellationToken cancellationToken = default);

    // The per-launch brief for a source issue, delivered to the worktree as a
    // zensavex: URL the launched agent resolves on demand. The stable heading lines
    // are followed by a Context section: "Status & assignee" (Linear, when
    // known), "Originated from" (the in-app agent handoff, when this issue
    // descends from an agent-notification launch — its summary plus the prior
    // conversation's message timeline), or "Original prompt" (otherwise).
    // "## Launch options" and
    // "## Recently changed by me" come from Context Recall (best-effort
    // preferences and user-evidenced recent prompt matches), and "## Review
    // history" from the source provider's resolution history for the origin
    // issue. Persists a ContextCache memo keyed by a source fingerprint;
    // distinct fingerprints accumulate, a repeat hit is a no-op.
    Task<string> BuildBriefAsync(Guid issueId, CancellationToken cancellationToken = default);

    // The issue's identity ref (Source + ExternalKey), or null when the id
    // doesn't resolve to a row. Both Create PR and Unactioned read this — the
    // brief build keys on it, and dismissal resolves the dismissing worktree(s)
    // by it through ResolveRepositoryAsync+ExternalIssueKey.
    Task<SourceIssueRef?> GetIssueRefAsync(Guid issueId, CancellationToken cancellationToken = default);

    // ---- PR-side siblings (Q10 #6/#7: Fix + Resolve from the Pull Requests inbox) ----
    // The launch target for an inbox PR row's Fix/Resolve CTA. RepositoryId is
    // null when the PR links none — the Repositories view also lists PRs with
    // no linked repository (Q4), so the CTA degrades there to a repository
    // picker (PrCheckoutIntent) and the plain Pull Requests view to its
    // checkout path.
    Task<InboxPrLaunchTarget?> ResolvePrLaunchTargetAsync(Guid inboxPrId, CancellationToken cancellationToken = default);

    // The per-launch brief for a PR (Q10 #9): a fresh PrBrief.ContentFor build
    // (provider PR identity, head/base, state, CI, reviews, diff) with
    // Fix-specific task opener when Kind is Fix. Persists a ContextCache
    // memo keyed by provider:prWebUrl.
    Task<string> BuildPrBriefAsync(Guid inboxPrId, InboxPrLaunchKind kind, CancellationToken cancellationToken = default);

    // The existing linked PR __for the row's repository__ — the only link
    // whose resolution needs no human pick. Null when the PR links no
    // repository or the repository has no link: Fix's dirty-tree probe then
    // refuses loudly; Resolve uses PreparePrResolutionAsync's single-link →
    // sole-repo → picker ladder (a null repo means "ask the user to pick the
    // repository first" — a foreign fork PR naming only an unrelated
    // repository must never resolve that other repository's link).
    Task<Guid?> FindLinkedPullRequestIdAsync(Guid inboxPrId, CancellationToken cancellationToken = default);

    // The PR's identity ref (PullRequest + ExternalKey, repository-qualified
    // as for issues), or null when the id doesn't resolve.
    Task<SourceIssueRef?> GetPrRefAsync(Guid inboxPrId, CancellationToken cancellationToken = default);

    // The probe-enriched checkout intent the Repositories PR CTAs deliver their
    // repository picker with (Q10 #6/#7): per-checkout LFS skip warnings and
    // dirty paths for the PICKED repository against the PR head branch.
    // Degrades to the bare repo-only intent when the PR row is gone.
    Task<PrCheckoutIntent> BuildPrCheckoutIntentAsync(Guid inboxPrId, Guid repositoryId, CancellationToken cancellationToken = default);
}
