/*
 * Checks whether a pull-request comment already has a fix job in progress and stages new jobs on
 * the context, with each insert written on the next save.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class CommentFixJobRepository : ICommentFixJobRepository
{
    private readonly ZensavexDbContext _db;

    public CommentFixJobRepository(ZensavexDbContext db)
    {
        _db = db;
    }

    public Task<bool> HasActiveForCommentAsync(Guid pullRequestCommentId, CancellationToken cancellationToken = default)
    {
        // Only Queued and Running count as active; a job in any other status is ignored by this
        // check.
        return _db.CommentFixJobs.AnyAsync(
            j => j.PullRequestCommentId == pullRequestCommentId && (j.Status == CommentFixJobStatus.Queued || j.Status == CommentFixJobStatus.Running),
            cancellationToken);
    }

    public void Add(CommentFixJob job)
    {
        _db.CommentFixJobs.Add(job);
    }
}
