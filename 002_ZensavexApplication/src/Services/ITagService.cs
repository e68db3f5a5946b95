/*
 * Handles git tags in a repository: listing, creating, deleting, and pushing them one at a time or
 * all at once.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

public interface ITagService
{
    Task<IReadOnlyList<TagInfo>> ListAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    Task CreateAsync(Guid repositoryId, string tagName, string targetSha, string message, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid repositoryId, string tagName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pushes a single tag to remoteName. PushAllAsync sends every tag to that remote.
    /// </summary>
    Task PushAsync(Guid repositoryId, string remoteName, string tagName, CancellationToken cancellationToken = default);
    Task PushAllAsync(Guid repositoryId, string remoteName, CancellationToken cancellationToken = default);
}
