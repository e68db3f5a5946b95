using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Merge-conflict read/write surface for the GUI conflict resolver. All paths are
/// worktree-relative. State detection piggybacks on the shared
/// <see cref="MergeSequenceDetector"/> so merge/rebase/cherry-pick/revert all
/// resolve through the same code paths.
/// </summary>
public interface IConflictService
{
    /// <summary>
    /// A snapshot of the conflicted files at the moment of the call; reload after any write.
    /// </summary>
    Task<ConflictSnapshot> LoadAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads one conflict stage (base, ours or theirs) of a file from the index.
    /// </summary>
    Task<string> GetStageAsync(Guid worktreeId, string relativePath, ConflictStage stage, CancellationToken cancellationToken = default);
    Task<string> ReadWorkingFileAsync(Guid worktreeId, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writing resolved content does not finalise the sequence; ContinueAsync does that.
    /// </summary>
    Task WriteResolvedAsync(Guid worktreeId, string relativePath, string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finalize the in-progress sequence. Refuses when StatusPorcelain still
    /// shows any u rows — the GUI gates its Continue button on the same rule.
    /// </summary>
    Task ContinueAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Back out of the in-progress sequence, restoring the branch to its pre-operation state
    /// (<c>git merge --abort</c> / <c>rebase|cherry-pick|revert --abort</c>).
    /// </summary>
    Task AbortAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
