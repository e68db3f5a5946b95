using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

// Spec: conflict-resolver-full-persona-stack §3.1 — read-only inspection of a worktree's
// merge/rebase state. Absorbed the old IConflictResolutionService (§3.3): one interface for
// "what is the state of this worktree right now", no surface that runs git or hands off
// conflicts to the agent. Implementations must not throw on non-conflict states; they return
// a Ready snapshot.
public interface IConflictDetectionService
{
    /// <summary>
    /// A worktree with no merge or rebase in progress yields a Ready snapshot rather than an
    /// exception.
    /// </summary>
    Task<ConflictSnapshot> DetectAsync(string localWorktreePath, CancellationToken cancellationToken);
}

