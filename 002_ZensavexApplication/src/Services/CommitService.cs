/*
 * Each method resolves the worktree id to its path through the context resolver and then runs
 * working-copy operations on that path. CommitAllAsync is the only one that combines steps: it
 * stages everything, checks whether the tree is clean, and commits only if something remains,
 * reporting whether it did.
 */
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Creates commits against a managed worktree branch: resolves the worktree's path and runs the
/// working-copy git operation there.
/// </summary>
public sealed class CommitService(IGitContextResolver context, IGitWorkingCopy git) : ICommitService
{
    private readonly IGitContextResolver _context = context;
    private readonly IGitWorkingCopy _git = git;

    public async Task CommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        await _git.CommitAsync(path, message, cancellationToken);
    }

    /// <summary>
    /// Returns false without creating a commit when the tree is clean after staging. That lets
    /// callers tell an attempt with nothing to commit from a real commit.
    /// </summary>
    public async Task<bool> CommitAllAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        await _git.StageAllAsync(path, cancellationToken);
        // Nothing staged after staging everything means there was nothing to commit.
        if (await _git.IsWorkingTreeCleanAsync(path, cancellationToken))
            return false;
        await _git.CommitAsync(path, message, cancellationToken);
        return true;
    }

    public async Task AmendCommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        await _git.AmendCommitAsync(path, message, cancellationToken);
    }

    public async Task UndoLastCommitAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        await _git.UndoLastCommitAsync(path, cancellationToken);
    }

    public async Task<string> GetLastCommitMessageAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        // Reads the message of the commit HEAD points to, which is the last commit on the
        // worktree's checked-out branch.
        return await _git.GetCommitMessageAsync(path, "HEAD", cancellationToken);
    }
}
