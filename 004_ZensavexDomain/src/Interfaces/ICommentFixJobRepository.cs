/*
 * Comment fix job repository: Add takes a new job synchronously, while HasActiveForCommentAsync
 * queries by comment id.
 */
using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

public interface ICommentFixJobRepository
{
    Task<bool> HasActiveForCommentAsync(
        Guid pullRequestCommentId,
        CancellationToken cancellationToken = default);

    void Add(CommentFixJob job);
}
