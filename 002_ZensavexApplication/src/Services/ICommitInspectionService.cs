using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Graph;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Read-only views of a worktree's history: commits, graphs, file history, diffs, blame and review data.
/// </summary>
public interface ICommitInspectionService
{
	/// <summary>
	/// Every list method takes a limit that caps how many entries come back.
	/// </summary>
	Task<IReadOnlyList<ReflogEntry>> ListCommitsAsync(
		Guid worktreeId,
		string sourceRef,
		int limit,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<CommitGraphRow>> GetGraphAsync(
		Guid worktreeId,
		int limit,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<CommitGraphRow>> GetRepositoryGraphAsync(
		Guid repositoryId,
		int limit,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(
		Guid worktreeId,
		string relativePath,
		int limit,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<PrChangedFile>> GetCommitChangedFilesAsync(
		Guid worktreeId,
		string sha,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Two overloads exist: one returns the diff of a single file, the other a combined diff of
	/// several files in the commit.
	/// </summary>
	Task<string> GetCommitFileDiffAsync(
		Guid worktreeId,
		string sha,
		string filePath,
		CancellationToken cancellationToken = default);

	Task<string> GetCommitFileDiffAsync(
		Guid worktreeId,
		string sha,
		IReadOnlyList<string> filePaths,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// A null rev blames the file as it is in the worktree rather than at a given revision.
	/// </summary>
	Task<IReadOnlyList<BlameLine>> BlameAsync(
		Guid worktreeId,
		string relativePath,
		string? rev = null,
		CancellationToken cancellationToken = default);

	Task<BranchComparison> CompareBranchesAsync(
		Guid worktreeId,
		string baseRef,
		string headRef,
		CancellationToken cancellationToken = default);

	Task<WorkspaceReview> GetWorkspaceReviewAsync(
		Guid worktreeId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reviews only the changes since baselineCommit, where GetWorkspaceReviewAsync has no such
	/// baseline.
	/// </summary>
	Task<WorkspaceReview> GetWorkspaceReviewSinceAsync(
		Guid worktreeId,
		Sha baselineCommit,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// The agent session title is passed in to help prefill the pull request.
	/// </summary>
	Task<PrPrefill> GetPrPrefillAsync(
		Guid worktreeId,
		string agentSessionTitle,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// maxChars caps the length of the returned diff text.
	/// </summary>
	Task<string> GetWorkspaceReviewDiffAsync(
		Guid worktreeId,
		int maxChars,
		CancellationToken cancellationToken = default);

	Task<string> GetWorkspaceReviewFileDiffAsync(
		Guid worktreeId,
		string refName,
		string filePath,
		WhitespaceMode whitespace = default,
		CancellationToken cancellationToken = default);

	Task<string> GetFileDiffBetweenRefsAsync(
		Guid worktreeId,
		string baseRef,
		string headRef,
		string filePath,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// cached picks the staged diff when true and the working tree diff when false.
	/// </summary>
	Task<string> GetFileDiffAsync(
		Guid worktreeId,
		string relativePath,
		bool cached,
		WhitespaceMode whitespace = default,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// An untracked file has no committed version, so it gets its own method.
	/// </summary>
	Task<string> GetUntrackedFileDiffAsync(
		Guid worktreeId,
		string relativePath,
		CancellationToken cancellationToken = default);

	Task<string> GetStagedDiffAsync(
		Guid worktreeId,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<CommitSignatureStatus>> GetSignatureStatusesAsync(
		Guid worktreeId,
		int limit,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns raw bytes, so binary content comes through unchanged.
	/// </summary>
	Task<byte[]> GetFileBlobAsync(
		Guid worktreeId,
		string rev,
		string relativePath,
		CancellationToken cancellationToken = default);

	Task<IReadOnlyList<string>> GetContributorsAsync(
		Guid worktreeId,
		CancellationToken cancellationToken = default);
}
