/*
 * Contract that syncs one pull request's comments and returns a report.
 */
namespace Zensavex.Application.Services;

public interface ICommentSyncService
{
    Task<CommentSyncReport> SyncForPullRequestAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
}
