using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Application implementation of <see cref="ILfsService"/>. Resolves the worktree
/// path before delegating to <see cref="IGitLfs"/>.
/// </summary>
public sealed class LfsService : ILfsService
{
    private readonly IGitContextResolver _context;
    private readonly IGitLfs _git;

    public LfsService(IGitContextResolver context, IGitLfs git)
    {
        _context = context;
        _git = git;
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => _git.IsLfsAvailableAsync(cancellationToken);

    public async Task<IReadOnlyList<string>> GetTrackedPatternsAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // Tracked patterns are read in the worktree that tracks them, so a pattern just tracked
        // there shows in its list.
        var worktreePath = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.GetLfsTrackedPatternsAsync(worktreePath, cancellationToken);
    }

    public async Task TrackPatternAsync(Guid worktreeId, string pattern, CancellationToken cancellationToken = default)
    {
        // Blank patterns are rejected before any path lookup, so no git work starts for invalid
        // input.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            throw new ArgumentException("LFS pattern must not be empty.", nameof(pattern));
        }

        // Tracking is done in the chosen worktree, not the main checkout, so the attributes change
        // lands on that worktree's branch.
        var worktreePath = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        // Surrounding whitespace is trimmed so a pasted pattern does not enter the attributes with
        // stray spaces.
        await _git.TrackLfsPatternAsync(worktreePath, pattern.Trim(), cancellationToken);
    }

    public async Task<IReadOnlyList<LfsTrackedFile>> ListFilesAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // Files are listed per worktree because each checkout may have a different branch and set
        // of tracked files.
        var worktreePath = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.ListLfsFilesAsync(worktreePath, cancellationToken);
    }
}
