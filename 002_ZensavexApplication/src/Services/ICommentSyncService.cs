namespace Zensavex.Application.Services;

/// <summary>
/// Synchronizes the review comments of one pull request.
/// </summary>
public interface ICommentSyncService
{
	/// <summary>
	/// Synchronizes one pull request by id and returns a report of the sync.
	/// </summary>
	Task<CommentSyncReport> SyncForPullRequestAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
}
