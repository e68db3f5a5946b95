using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Read-side query over already-synced pull-request comments.
/// </summary>
public interface IPullRequestCommentQueryService
{
    /// <summary>
    /// Every synced comment on a pull request. Only comments already landed locally via
    /// <see cref="IPrService.SyncForRepositoryAsync"/> are returned — this never hits the
    /// provider.
    /// </summary>
    Task<IReadOnlyList<PullRequestCommentListItem>> ListForPullRequestAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
}
