using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// The interactive rebase dialog's two steps: the commits above a base, and the rebase run with the
/// edited to-do list through the app's git editor proxy.
/// </summary>
public sealed class InteractiveRebaseService(
    IGitContextResolver context,
    IGitHistory history,
    IGitIntegration integration,
    IAppPaths appPaths) : IInteractiveRebaseService
{
    private readonly IGitContextResolver _context = context;
    private readonly IGitHistory _history = history;
    private readonly IGitIntegration _integration = integration;
    private readonly IAppPaths _appPaths = appPaths;

    public async Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string baseRef, int limit, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        return await _history.GetBranchOwnCommitsAsync(path, baseRef, limit, cancellationToken);
    }

    public async Task ApplyAsync(Guid worktreeId, string baseRef, IReadOnlyList<RebaseTodoEntry> todo, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        await _integration.RebaseInteractiveAsync(path, baseRef, todo, _appPaths.EditorProxyPath, cancellationToken);
    }
}
