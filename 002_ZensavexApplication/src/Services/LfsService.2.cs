/*
 * Routes Git LFS requests to the git layer. The availability check passes straight through,
 * reading tracked patterns is tied to the repository's main checkout, and tracking a pattern or
 * listing LFS files acts on one worktree whose path comes from the context resolver. No state is
 * kept between calls beyond the three injected collaborators.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

public sealed class LfsService : ILfsService
{
    private readonly IGitContextResolver _context;
    private readonly IMainCheckoutResolver _mainCheckout;
    private readonly IGitLfs _git;

    public LfsService(IGitContextResolver context, IMainCheckoutResolver mainCheckout, IGitLfs git)
    {
        _context = context;
        _mainCheckout = mainCheckout;
        _git = git;
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) =>
        _git.IsLfsAvailableAsync(cancellationToken);

    public async Task<IReadOnlyList<string>> GetTrackedPatternsAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        // Patterns are read from the main checkout, not a worktree; when no main can be resolved
        // this throws NoMainCheckoutException instead of returning an empty list.
        var mainPath = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        return await _git.GetLfsTrackedPatternsAsync(mainPath, cancellationToken);
    }

    public async Task TrackPatternAsync(Guid worktreeId, string pattern, CancellationToken cancellationToken = default)
    {
        // Validate before resolving the worktree, so a bad pattern fails without any lookup.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            throw new ArgumentException("LFS pattern must not be empty.", nameof(pattern));
        }

        var worktreePath = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        // Only surrounding whitespace is trimmed, so " *.psd " is tracked as "*.psd" while inner
        // spaces stay.
        await _git.TrackLfsPatternAsync(worktreePath, pattern.Trim(), cancellationToken);
    }

    public async Task<IReadOnlyList<LfsTrackedFile>> ListFilesAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var worktreePath = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.ListLfsFilesAsync(worktreePath, cancellationToken);
    }
}
