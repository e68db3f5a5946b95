using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>
/// Starts a job that addresses one review comment.
/// </summary>
public interface ICommentFixService
{
	/// <summary>
	/// Starts the job and returns it straight away instead of waiting for the fix.
	/// </summary>
	Task<CommentFixJob> StartFixAsync(Guid commentId, CancellationToken cancellationToken = default);
}
