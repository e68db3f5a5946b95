using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Acceptance must call HasActiveForCommentAsync before Add, or two fix jobs could run for one
/// comment.
/// </summary>
public interface ICommentFixJobRepository
{
    /// <summary>The accept race's insert guard above: queued OR running blocks another accept; terminal rows block nothing and the stored outcome keeps answering.</summary>
    Task<bool> HasActiveForCommentAsync(Guid pullRequestCommentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add only tracks the job; the active check and the insert must commit together for the guard
    /// to hold.
    /// </summary>
    void Add(CommentFixJob job);
}
