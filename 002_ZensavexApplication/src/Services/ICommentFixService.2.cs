using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>
/// The returned job is only a placeholder; success shows later on the comment's Fixed* fields.
/// </summary>
public interface ICommentFixService
{
    /// <summary>
    /// Fires an async harness to address the comment. Returns the <c>CommentFixJob</c>
    /// placeholder immediately; the actual work runs in the background and updates
    /// <c>Comment.FixedAt</c> / <c>FixedActorId</c> / <c>FixedCommitSha</c> on success.
    /// </summary>
    Task<CommentFixJob> StartFixAsync(Guid commentId, CancellationToken cancellationToken = default);
}
