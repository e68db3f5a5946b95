using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// The single owner of "which working tree is the repository's main". Branch creation, deletion
/// guards, pull, push and LFS ask this instead of assuming the canonical directory.
/// </summary>
/// <remarks>
/// <para>
/// When no main checkout can be found, <see cref="RequireMainCheckoutPathAsync"/> throws
/// <see cref="NoMainCheckoutException"/> rather than pointing at a directory that is not one.
/// </para>
/// <para>
/// Callers that already loaded the candidate rows should prefer <see cref="MainCheckoutPolicy.PickFromRows"/>
/// over re-asking this, so an answer never costs another database round trip.
/// </para>
/// </remarks>
public sealed class MainCheckoutResolver : IMainCheckoutResolver
{
    private readonly IGitContextResolver _context;
    private readonly IGitWorktrees _gitEngine;

    public MainCheckoutResolver(IGitContextResolver context, IGitWorktrees gitEngine)
    {
        _context = context;
        _gitEngine = gitEngine;
    }

    public async Task<MainCheckoutResolution> ResolveAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var repo = await _context.ResolveRepoAsync(repositoryId, cancellationToken);
        var rows = await _context.ListCheckoutCandidatesAsync(repositoryId, cancellationToken);

        if (MainCheckoutPolicy.PickFromRows(rows, repo.DefaultBranch) is { } picked)
        {
            // A policy pick carries its row id, which IsMainCheckoutAsync compares against.
            return new MainCheckoutResolution(picked.Path, picked.Id, MainCheckoutConfidence.Certain);
        }

        // No row qualified. A non-bare repository's canonical path is its main checkout.
        if (!repo.IsBare)
        {
            // No row id here, so IsMainCheckoutAsync is false for every worktree in this case.
            return new MainCheckoutResolution(repo.CanonicalPath, null, MainCheckoutConfidence.Certain);
        }

        // Guess: no rule found a main, so take the first worktree git lists for the repository.
        // Agent workspaces and prunable entries are skipped because neither can serve the repository.
        var agentPaths = rows
            .Where(r => r.IsAgentWorkspace)
            .Select(r => r.Path)
            .ToHashSet(RepositoryHelpers.PathComparer);

        var worktrees = await _gitEngine.ListWorktreesAsync(repo.CanonicalPath, cancellationToken);
        var guess = worktrees.FirstOrDefault(w => !w.IsBare && !w.IsPrunable && !agentPaths.Contains(w.Path));
        // Confidence None with a null path is what makes RequireMainCheckoutPathAsync throw.
        if (guess is null)
        {
            return new MainCheckoutResolution(null, null, MainCheckoutConfidence.None);
        }

        var tracked = rows.FirstOrDefault(r => RepositoryHelpers.PathComparer.Equals(r.Path, guess.Path));
        // If no row matches, FirstOrDefault yields the default candidate, whose empty Id is
        // reported as null.
        return new MainCheckoutResolution(guess.Path, tracked.Id == Guid.Empty ? null : tracked.Id, MainCheckoutConfidence.Guessed);
    }

    public async Task<string> ResolveMainCheckoutPathAsync(Guid repositoryId, CancellationToken cancellationToken = default) =>
        (await ResolveAsync(repositoryId, cancellationToken)).Path;

    public async Task<string> RequireMainCheckoutPathAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var resolution = await ResolveAsync(repositoryId, cancellationToken);
        if (resolution.Path is not null)
        {
            return resolution.Path;
        }

        // The repository is loaded again only to name its canonical path in the exception.
        var repo = await _context.ResolveRepoAsync(repositoryId, cancellationToken);
        throw new NoMainCheckoutException(repo.CanonicalPath);
    }

    public async Task<bool> IsMainCheckoutAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var resolution = await ResolveAsync(worktree.RepositoryId, cancellationToken);

        // Only a certain answer counts: a guess must never make this worktree read as the main.
        return resolution.Confidence == MainCheckoutConfidence.Certain && resolution.WorktreeId == worktreeId;
    }
}
