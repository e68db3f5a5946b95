/*
 * Handles reflog listing and branch creation for a repository known by id. Each call first
 * resolves the id to a path through the context resolver, then passes that path to the git engine.
 * Nothing is cached, so every call resolves the path again.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

public sealed class ReflogService : IReflogService
{
    private readonly IGitContextResolver _context;
    private readonly IGitEngine _git;

    public ReflogService(IGitContextResolver context, IGitEngine git)
    {
        _context = context;
        _git = git;
    }

    public async Task<IReadOnlyList<ReflogEntry>> ListAsync(
        Guid repositoryId, string refName, int max, CancellationToken cancellationToken = default)
    {
        var repoPath = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        // refName and max are passed through unchanged, so any limit or validation is left to the
        // engine.
        return await _git.GetReflogAsync(repoPath, refName, max, cancellationToken);
    }

    public async Task CreateBranchFromAsync(
        Guid repositoryId, string branchName, string sha, CancellationToken cancellationToken = default)
    {
        var repoPath = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        await _git.CreateBranchAtAsync(repoPath, branchName, sha, cancellationToken);
    }
}
