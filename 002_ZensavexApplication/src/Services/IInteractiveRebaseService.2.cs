using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Drives git's interactive rebase through Zensavex's own UI instead of a text editor.
/// </summary>
public interface IInteractiveRebaseService
{
    /// <summary>
    /// Lists commits the rebase editor will operate on, oldest-first. <paramref name="baseRef"/>
    /// is excluded from the result; pass e.g. <c>origin/main</c>.
    /// </summary>
    Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string baseRef, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs an interactive rebase onto <paramref name="baseRef"/> using the supplied
    /// todo list. Throws <see cref="System.InvalidOperationException"/> on rebase failure.
    /// </summary>
    Task ApplyAsync(Guid worktreeId, string baseRef, IReadOnlyList<RebaseTodoEntry> todo, CancellationToken cancellationToken = default);
}
