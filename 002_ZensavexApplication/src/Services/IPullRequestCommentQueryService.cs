using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads cached rows only, with no provider call, so the list reflects the last sync and can lag
/// the host.
/// </summary>
public interface IPullRequestCommentQueryService
{
    // Inbox → detail-panel bootstrap. Reads the locally-cached PR-comment rows
    // and resolves the author login from the integration_account the row
    // points at. Open-failure is swallowed — an empty list is a valid render.
    Task<IReadOnlyList<PullRequestCommentListItem>> ListForPullRequestAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
}
