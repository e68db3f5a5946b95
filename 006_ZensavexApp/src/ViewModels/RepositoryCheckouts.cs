using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Visible checkout selection for repository-scoped operations. It deliberately filters the same
/// physical-liveness snapshot the sidebar receives; a stale or renamed filesystem candidate cannot
/// be passed to Git by browsing surfaces that operate on the main checkout.
/// </summary>
public static class RepositoryCheckouts
{
    /// <summary>
    /// When no predicate is passed, CheckoutLiveness.IsUsable decides which worktree paths count as
    /// live.
    /// </summary>
    public static WorktreeNodeViewModel? ResolveMain(
        RepositoryNodeViewModel repo,
        Func<string, bool>? isUsable = null)
        => ResolveMain(repo, Usable(repo, isUsable ?? CheckoutLiveness.IsUsable));

    /// <summary>Git View has a stricter primary-checkout fallback than the shared resolver: with
    /// no designated/branch/row candidate it can keep using the first live non-agent checkout.</summary>
    public static GitViewCheckout? ResolveForGitView(
        RepositoryNodeViewModel repo,
        Func<string, bool>? isUsable = null)
    {
        // The liveness filter runs once and both the main lookup and the fallback read the same
        // list, so the fallback can never choose a path the main lookup rejected.
        var usable = Usable(repo, isUsable ?? CheckoutLiveness.IsUsable);
        if (ResolveMain(repo, usable) is { } main)
        {
            return new GitViewCheckout(main, IsMainCheckout: true);
        }

        // Agent workspaces are never used as the fallback; if every usable checkout is an agent
        // workspace, the result is null.
        var fallback = usable.FirstOrDefault(w => !w.IsAgentWorkspace);
        return fallback is null ? null : new GitViewCheckout(fallback, IsMainCheckout: false);
    }

    private static List<WorktreeNodeViewModel> Usable(
        RepositoryNodeViewModel repo,
        Func<string, bool> isUsable) =>
        repo.Worktrees.Where(w => isUsable(w.Path)).ToList();

    private static WorktreeNodeViewModel? ResolveMain(
        RepositoryNodeViewModel repo,
        List<WorktreeNodeViewModel> usable)
    {
        // The repository's default branch goes to the policy along with the designated, primary
        // and agent flags of each usable row.
        var picked = MainCheckoutPolicy.PickFromRows(
            usable.Select(w => new CheckoutCandidate(
                w.Id,
                w.Path,
                w.BranchName,
                w.IsPrimary,
                w.IsAgentWorkspace,
                w.IsDesignatedMainCheckout)).ToList(),
            repo.DefaultBranch);
        // PickFromRows only sees candidates built from usable rows, so the matching node is
        // expected to be present when the policy returns an Id.
        return picked is null ? null : usable.First(w => w.Id == picked.Value.Id);
    }
}

/// <summary>The resolved checkout plus whether it is the primary/designated main checkout.</summary>
public readonly record struct GitViewCheckout(
    WorktreeNodeViewModel Node,
    bool IsMainCheckout);
