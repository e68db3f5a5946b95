/*
 * Answers whether a pull request comment already has a fix job in flight, and stages new jobs for
 * a later save on the same context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class CommentFixJobRepository : ICommentFixJobRepository
{
    private readonly ZensavexDbContext _db;
    public CommentFixJobRepository(ZensavexDbContext db) => _db = db;

    /// <summary>
    /// Only Queued and Working count as active, so jobs in any other status never block a new one.
    /// It runs as a single existence query.
    /// </summary>
    public Task<bool> HasActiveForCommentAsync(
        Guid pullRequestCommentId, CancellationToken cancellationToken = default)
        => _db.CommentFixJobs.AnyAsync(j =>
            j.PullRequestCommentId == pullRequestCommentId &&
            (j.Status == CommentFixStatus.Queued || j.Status == CommentFixStatus.Working),
            cancellationToken);

    public void Add(CommentFixJob job) => _db.CommentFixJobs.Add(job);
}
