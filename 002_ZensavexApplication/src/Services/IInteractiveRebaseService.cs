using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface IInteractiveRebaseService
{
    Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string baseRef, int limit, CancellationToken cancellationToken = default);
    Task ApplyAsync(Guid worktreeId, string baseRef, IReadOnlyList<RebaseTodoEntry> todo, CancellationToken cancellationToken = default);
}
