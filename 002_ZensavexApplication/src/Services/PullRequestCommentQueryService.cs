/*
 * Lists one pull request's comments for display as read-only projections, oldest first. When two
 * comments share a CreatedAt, ExternalId decides their order, so repeated calls return the same
 * sequence. An unknown id gives an empty list.
 */
using Zensavex.Application.Dto;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

public class PullRequestCommentQueryService : IPullRequestCommentQueryService
{
    private readonly ZensavexDbContext _db;

    public PullRequestCommentQueryService(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<PullRequestCommentListItem>> ListForPullRequestAsync(
        Guid pullRequestId,
        CancellationToken cancellationToken = default)
    {
        // The rows are never saved, so they are not tracked, and the Select runs in the database
        // so that only the listed columns are fetched.
        return await _db.PullRequestComments
            .AsNoTracking()
            .Where(c => c.PullRequestId == pullRequestId)
            .OrderBy(c => c.CreatedAt)
            .ThenBy(c => c.ExternalId)
            .Select(c => new PullRequestCommentListItem(
                c.Id,
                c.ExternalId,
                c.AuthorLogin,
                c.AuthorIsMe,
                c.Body,
                c.CreatedAt,
                c.UpdatedAt,
                c.FilePath,
                c.Line,
                c.ThreadId,
                c.IsResolved,
                c.Kind))
            .ToListAsync(cancellationToken);
    }
}
