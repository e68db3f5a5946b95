using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Graph;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Read/write access to a worktree's commit history for the Commits Console panel.
/// Distinct from <c>ICommitService</c> (which mutates HEAD); this service mutates work/index
/// only — staging, unstaging, discarding — and never commits.
/// </summary>
public interface ICommitInspectionService
{
    /// <summary>
    /// The limit caps the number of entries returned; sourceRef picks which history is listed.
    /// </summary>
    Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(Guid worktreeId, string sourceRef, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Graph rows for one worktree; GetRepositoryGraphAsync gives the repository-wide view.
    /// </summary>
    Task<IReadOnlyList<CommitGraphRow>> GetGraphAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommitGraphRow>> GetRepositoryGraphAsync(Guid repositoryId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// The path is relative to the worktree root.
    /// </summary>
    Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(Guid worktreeId, string relativePath, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrChangedFile>> GetCommitChangedFilesAsync(Guid worktreeId, string sha, CancellationToken cancellationToken = default);
    /// <summary>
    /// The single-path and path-list overloads share a name; the list form returns one combined
    /// diff text.
    /// </summary>
    Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, string filePath, CancellationToken cancellationToken = default);
    Task<string> GetCommitFileDiffAsync(Guid worktreeId, string sha, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null rev blames the working copy as it is now.
    /// </summary>
    Task<IReadOnlyList<BlameLine>> BlameAsync(Guid worktreeId, string relativePath, string? rev = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both refs are resolved in the worktree, so local-only branches compare as well.
    /// </summary>
    Task<BranchComparison> CompareBranchesAsync(Guid worktreeId, string baseRef, string headRef, CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole-worktree working state as a branch-like unit: <c>git diff HEAD</c>
    /// (staged + unstaged + untracked) plus the real-branch commits AHEAD of the
    /// base ref, computed in one call so the review's two result sets are consistent.
    /// The base is taken from git itself — the upstream's merge-base tip (e.g.
    /// <c>origin/main</c>), or the repository's recorded base branch — never
    /// guessed: when no authoritative base exists the ahead list comes back empty
    /// rather than a fabricated main/master.
    /// </summary>
    Task<WorkspaceReview> GetWorkspaceReviewAsync(Guid worktreeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same review as <see cref="GetWorkspaceReviewAsync"/>, but the "ahead" set is
    /// bounded below by <paramref name="baselineCommit"/> (a session baseline)
    /// instead of the merge base with the upstream. Shifts the baseline earlier or
    /// later without changing the diff machinery. The upstream's merge-base is folded
    /// in as a second, more-recent boundary — times compare unreliably across histories,
    /// so a baseline captured before a branch forked could otherwise drag in every older
    /// base-branch commit — with the baseline clipped to a bounded window behind the
    /// worktree's own commits when git won't relate the two.
    /// </summary>
    Task<WorkspaceReview> GetWorkspaceReviewSinceAsync(Guid worktreeId, Sha baselineCommit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drafts a PR title and body from the worktree's commits, branch name, and diff, optionally
    /// weighted toward an agent session title. Deterministic — no LLM. Branch-aware: when the
    /// branch holds squashable commits the review scopes to them; when its tip is already a
    /// ship-ready conventional change it is recommended over generating a new title.
    /// See <see cref="PrPrefillAnalysis"/>.
    /// </summary>
    Task<PrPrefill> GetPrPrefillAsync(Guid worktreeId, string? agentSessionTitle, CancellationToken cancellationToken = default);

    /// <summary>
    /// The diff text is cut at maxChars, for example to keep a prompt within a size limit.
    /// </summary>
    Task<string> GetWorkspaceReviewDiffAsync(Guid worktreeId, int maxChars, CancellationToken cancellationToken = default);
    /// <summary>
    /// refName selects which part of the review the file comes from; whitespace defaults to Show,
    /// matching git's own default.
    /// </summary>
    Task<string> GetWorkspaceReviewFileDiffAsync(Guid worktreeId, string refName, string filePath, WhitespaceMode whitespace = WhitespaceMode.Show, CancellationToken cancellationToken = default);
    Task<string> GetFileDiffBetweenRefsAsync(Guid worktreeId, string baseRef, string headRef, string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// cached true diffs index against HEAD, false diffs the working tree against the index, as git
    /// diff --cached does.
    /// </summary>
    Task<string> GetFileDiffAsync(Guid worktreeId, string relativePath, bool cached, WhitespaceMode whitespace = WhitespaceMode.Show, CancellationToken cancellationToken = default);
    /// <summary>
    /// Untracked files have no git diff of their own, so this builds an all-added diff for one
    /// file.
    /// </summary>
    Task<string> GetUntrackedFileDiffAsync(Guid worktreeId, string relativePath, CancellationToken cancellationToken = default);
    Task<string> GetStagedDiffAsync(Guid worktreeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Covers at most limit recent commits.
    /// </summary>
    Task<IReadOnlyList<CommitSignatureStatus>> GetSignatureStatusesAsync(Guid worktreeId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Raw bytes so binary files survive; null when the path does not exist at rev.
    /// </summary>
    Task<byte[]?> GetFileBlobAsync(Guid worktreeId, string rev, string relativePath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetContributorsAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
