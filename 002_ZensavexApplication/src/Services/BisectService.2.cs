/*
 * Runs a git bisect session for a worktree that callers name by id. Each method asks the context
 * resolver for the worktree's path and then forwards that path, with any sha and the token, to the
 * git bisect adapter. The adapter's status comes back unchanged. The service keeps no state of its
 * own, and it does not check that a start comes before good, bad or skip.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>Default <see cref="IBisectService"/> implementation.</summary>
public sealed class BisectService : IBisectService
{
    /// <summary>
    /// Maps a worktree id to the path that every bisect call needs; each method asks it again, so
    /// nothing is cached here.
    /// </summary>
    private readonly IGitContextResolver _context;
    private readonly IGitBisect _git;

    /// <summary>Initialises the service.</summary>
    public BisectService(IGitContextResolver context, IGitBisect git)
    {
        _context = context;
        _git = git;
    }

    /// <inheritdoc/>
    public async Task<BisectStatus> StartAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        // The path is resolved first because the adapter works on paths, not ids; every method
        // below follows the same two steps.
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.BisectStartAsync(path, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<BisectStatus> GoodAsync(Guid worktreeId, string? sha = null, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        // A null sha is passed through as is, so the adapter decides which commit is meant; this
        // service adds no default.
        return await _git.BisectGoodAsync(path, sha, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<BisectStatus> BadAsync(Guid worktreeId, string? sha = null, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.BisectBadAsync(path, sha, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<BisectStatus> SkipAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.BisectSkipAsync(path, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task ResetAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        // Unlike the other steps, reset returns no status.
        await _git.BisectResetAsync(path, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<BisectStatus> GetStatusAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _git.GetBisectStatusAsync(path, cancellationToken);
    }
}
