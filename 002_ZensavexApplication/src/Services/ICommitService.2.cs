namespace Zensavex.Application.Services;

public interface ICommitService
{
    /// <summary>
    /// Commits whatever is already staged and does not stage anything itself.
    /// </summary>
    Task CommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stages every change (tracked + untracked) and commits it, unsigned and under the
    /// worktree's resolved committer identity — the same cut-it-as-it-is semantics as
    /// <see cref="CommitAsync"/>. Deliberately does NOT prompt a passphrase GUI for a
    /// signing key, so it is safe for programmatic callers (the in-app "Commit & Push"
    /// PR gesture, the automation runtime) where surfacing a blocking GCM dialog is
    /// unacceptable. A no-change worktree is a clean no-op.
    /// Returns true when a commit was made, false for a clean worktree.
    /// </summary>
    Task<bool> CommitAllAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// Rewrites HEAD, so amending an already pushed commit means a force push afterwards.
    /// </summary>
    Task AmendCommitAsync(Guid worktreeId, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes only the last commit from HEAD; it is the counterpart of CommitAsync.
    /// </summary>
    Task UndoLastCommitAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the commit message subject (full message) of HEAD, or an empty string when the
    /// repo has no commits yet. Used by the unified commit + publish UI to prefill the message
    /// input when the worktree has only an already-committed change to publish.
    /// </summary>
    Task<string> GetLastCommitMessageAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
