using Zensavex.Application.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// The inbox → work-start promotion seam (plan §6.4): resolves an issue-originated
/// inbox item to a repository and assembles the bounded agent brief from synced
/// content. The promoted session then rides the SHARED worktree bootstrap
/// (<see cref="GuiWorktreeNewService"/>) — it does not fork a parallel one.
/// </summary>
public interface IInboxWorkspaceService
{
    /// <summary>Resolves via <see cref="Entities.InboxLink"/> hint, else the issue's mirrored projects. Null when nothing resolves — the GUI then offers a repo picker.</summary>
    Task<Guid?> ResolveRepositoryAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>Assembles the brief from this store's synced content only (no provider calls, no credential prompt), under <see cref="BoundedPayload"/> caps with an explicit truncation note per capped field — the agent always knows it is seeing a brief, not the source of truth.</summary>
    Task<string> BuildBriefAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>Canonical provider-tagged scoping key for the promoted worktree's session-match — and the owner-repo/number/provider identity the GUI supersession path re-checks against its <c>PullRequestListItem</c> snapshot. Null when the issue row is missing (the promotion is stale).</summary>
    Task<SourceIssueRef?> GetIssueRefAsync(Guid issueId, CancellationToken cancellationToken = default);

    /// <summary>Resolves an inbox PR for check-out by parsing PR #/branch/base out of the normalized link target — never by scanning title/body (§4.3 anti-spoofing). Null when the target is unparseable: one file is one PR (the multi-PR file is sync-skipped), so an unparseable target is malformed metadata and the GUI must fall back to repo-level PR discovery, not to an arbitrary sibling.</summary>
    Task<InboxPrLaunchTarget?> ResolvePrLaunchTargetAsync(Guid inboxPrId, CancellationToken cancellationToken = default);

    /// <summary>Bounded read-only PR brief assembled from this store's synced content only (the PR assembler is intentionally disjoint from the issue brief's).</summary>
    Task<string> BuildPrBriefAsync(Guid inboxPrId, InboxPrLaunchKind kind, CancellationToken cancellationToken = default);

    /// <summary>The inbox PR's linked ledger PR, when it was checked out before — read-only (never a new link); drives review posted-back body linking.</summary>
    Task<Guid?> FindLinkedPullRequestIdAsync(Guid inboxPrId, CancellationToken cancellationToken = default);

    /// <summary>Canonical PR identity ref (provider-tagged scoping key + owner-repo/number identity) from the indexed columns — unlike issues, PRs ARE scope-filtered at poll time and need no file parse.</summary>
    Task<SourceIssueRef?> GetPrRefAsync(Guid inboxPrId, CancellationToken cancellationToken = default);

    /// <summary>Constructs the shared <see cref="PrCheckoutIntent"/> once, server-side — this store is where the bound link lives; the GUI executes the ritual (target branch in its own code) and relays the intent's reporting fields.</summary>
    Task<PrCheckoutIntent?> BuildPrCheckoutIntentAsync(Guid inboxPrId, Guid repositoryId, CancellationToken cancellationToken = default);
}
