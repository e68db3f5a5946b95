using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;


/// <summary>Stash operations (git stash). Push/apply/pop are worktree-scoped; list/drop/diff are repo-scoped.</summary>
public sealed class StashService : IStashService
{
    /// <summary>
    /// Worktree-scoped operations resolve the worktree by id.
    /// </summary>
    private readonly IGitContextResolver _context;
    /// <summary>
    /// Repo-scoped operations resolve the main checkout by repository id.
    /// </summary>
    private readonly IMainCheckoutResolver _mainCheckout;
    private readonly IGitStash _git;

    public StashService(IGitContextResolver context, IMainCheckoutResolver mainCheckout, IGitStash git)
        => (_context, _mainCheckout, _git) = (context, mainCheckout, git);

    /// <summary>Lists stashes — repo-wide, so resolved from the main checkout.</summary>
    public async Task<IReadOnlyList<StashEntry>> ListAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        return await _git.ListStashesAsync(path, cancellationToken);
    }

    /// <summary>git stash push in the worktree (message/include-untracked/keep-index optional).</summary>
    public async Task PushAsync(Guid worktreeId, string? message, bool includeUntracked, bool keepIndex,
                                CancellationToken cancellationToken = default)
    {
        // Push, apply and pop change files, so they must run in the chosen worktree rather than
        // the main checkout.
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await _git.StashPushAsync(wt.Path, message, includeUntracked, keepIndex, cancellationToken);
    }

    /// <summary>git stash push restricted to explicit repo-relative paths.</summary>
    public async Task PushPathsAsync(Guid worktreeId, IReadOnlyList<string> paths, string? message,
                                     bool includeUntracked, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await _git.StashPushPathsAsync(wt.Path, paths, message, includeUntracked, cancellationToken);
    }

    /// <summary>git stash apply (keeps the stash entry).</summary>
    public async Task ApplyAsync(Guid worktreeId, string stashRef, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await _git.StashApplyAsync(wt.Path, stashRef, cancellationToken);
    }

    /// <summary>git stash pop (applies and drops).</summary>
    public async Task PopAsync(Guid worktreeId, string stashRef, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await _git.StashPopAsync(wt.Path, stashRef, cancellationToken);
    }

    /// <summary>git stash drop from the main checkout.</summary>
    public async Task DropAsync(Guid repositoryId, string stashRef, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        await _git.StashDropAsync(path, stashRef, cancellationToken);
    }

    /// <summary>git stash show -p — the stash's unified diff.</summary>
    public async Task<string> ShowDiffAsync(Guid repositoryId, string stashRef, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        return await _git.GetStashDiffAsync(path, stashRef, cancellationToken);
    }
}
