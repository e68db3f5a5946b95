using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// Starts history-rewriting operations; a conflict leaves the worktree paused for IGitConflicts to
/// continue or abort.
/// </summary>
public interface IGitIntegration
{
    /// <summary>
    /// Merges sourceRef into the branch checked out in the worktree.
    /// </summary>
    Task MergeAsync(string worktreePath, string sourceRef, MergeOptions options, CancellationToken cancellationToken = default);
    /// <summary>
    /// Replays the current branch's commits on top of ontoRef.
    /// </summary>
    Task RebaseAsync(string worktreePath, string ontoRef, RebaseOptions options, CancellationToken cancellationToken = default);

    /// <summary>Non-interactive <c>git rebase -i</c> driven by the GUI editor: points GIT_SEQUENCE_EDITOR at the Zensavex sidecar (<paramref name="editorProxyPath"/>) so the to-do list comes from <paramref name="todo"/> instead of a text editor.</summary>
    Task RebaseInteractiveAsync(string worktreePath, string baseRef, IReadOnlyList<RebaseTodoEntry> todo, string editorProxyPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Applies the shas in list order; noCommit leaves the changes staged without making commits.
    /// </summary>
    Task CherryPickAsync(string worktreePath, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reverts the shas in list order; noCommit leaves the changes staged without making commits.
    /// </summary>
    Task RevertAsync(string worktreePath, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default);
}
