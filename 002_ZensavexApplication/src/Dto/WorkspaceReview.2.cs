using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// The workspace's review surface: the branch's commits ahead of its base branch (<see cref="Commits"/>) and
/// the changed files across them (<see cref="Files"/>). When the base branch can't be resolved
/// <see cref="MergeBaseSha"/> is null.
/// </summary>
public sealed record WorkspaceReview(
	string BaseRef,
	string? MergeBaseSha,
	IReadOnlyList<ReflogEntry> Commits,
	IReadOnlyList<WorkspaceReviewFile> Files,
	int UncommittedCount = 0)
{
	/// <summary>
	/// Repeated from the primary constructor so the value can be replaced with a with-expression;
	/// an init-only property cannot be reassigned afterwards.
	/// </summary>
	public string BaseRef { get; init; } = BaseRef;

	/// <summary>
	/// Null here makes BaseResolved false, so null carries meaning and is not a missing value.
	/// </summary>
	public string? MergeBaseSha { get; init; } = MergeBaseSha;

	/// <summary>
	/// HeadSha reads index 0 as the head, so the first entry must be the branch tip.
	/// </summary>
	public IReadOnlyList<ReflogEntry> Commits { get; init; } = Commits;

	/// <summary>
	/// The changed files across the commits ahead of the base branch.
	/// </summary>
	public IReadOnlyList<WorkspaceReviewFile> Files { get; init; } = Files;

	/// <summary>
	/// Number of non-committed working-tree entries.
	/// </summary>
	public int UncommittedCount { get; init; } = UncommittedCount;

	/// <summary>
	/// <c>true</c> when the base branch resolved to a merge-base commit; <c>false</c> when resolution failed.
	/// </summary>
	public bool BaseResolved => this.MergeBaseSha is not null;

	/// <summary>
	/// <see cref="ReflogEntry.Sha"/> of the first entry in <see cref="Commits"/>; <c>null</c> when
	/// <see cref="Commits"/> is empty.
	/// </summary>
	public Sha? HeadSha => this.Commits.Count > 0 ? this.Commits[0].Sha : null;
}
