/*
 * Maps each bisect action on a worktree id to the matching bisect adapter call. Every method first
 * resolves the id to a worktree path through the context resolver, then hands that path to the
 * adapter and returns its result unchanged. The service keeps no session state between calls, so
 * which steps are valid in which order is decided entirely by the adapter.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Application service that owns git bisect sessions for a worktree.
/// </summary>
public sealed class BisectService : IBisectService
{
    /// <summary>
    /// Turns a worktree id into the path that every bisect call runs against.
    /// </summary>
    private readonly IGitContextResolver _context;
    private readonly IGitBisect _git;

    public BisectService(IGitContextResolver context, IGitBisect git)
    {
        _context = context;
        _git = git;
    }

    public async Task<BisectStatus> StartAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default)
    {
        // The path is resolved before any bisect call, so a failure to resolve the id stops the
        // action before the adapter is reached.
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        return await _git.BisectStartAsync(path, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BisectStatus> GoodAsync(
        Guid worktreeId,
        string? sha = null,
        CancellationToken cancellationToken = default)
    {
        // A null sha is forwarded as is, leaving the choice of commit to the adapter.
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        return await _git.BisectGoodAsync(path, sha, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BisectStatus> BadAsync(
        Guid worktreeId,
        string? sha = null,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        return await _git.BisectBadAsync(path, sha, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BisectStatus> SkipAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        return await _git.BisectSkipAsync(path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the other actions, reset returns no status.
    /// </summary>
    public async Task ResetAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        await _git.BisectResetAsync(path, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BisectStatus> GetStatusAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        return await _git.GetBisectStatusAsync(path, cancellationToken).ConfigureAwait(false);
    }
}
