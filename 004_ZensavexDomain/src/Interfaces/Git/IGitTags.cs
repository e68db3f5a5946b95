/*
 * Contract for listing, creating, deleting and pushing a repo's tags. Tags are pushed one at a
 * time or all at once.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

public interface IGitTags
{
    Task<IReadOnlyList<TagInfo>> ListTagsAsync(string repoPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The tag points at an explicit sha, and message is nullable here.
    /// </summary>
    Task CreateTagAsync(string repoPath, string tagName, string targetSha, string? message, CancellationToken cancellationToken = default);
    Task DeleteTagAsync(string repoPath, string tagName, CancellationToken cancellationToken = default);
    Task PushTagAsync(string repoPath, string remoteName, string tagName, CancellationToken cancellationToken = default);
    Task PushAllTagsAsync(string repoPath, string remoteName, CancellationToken cancellationToken = default);
}
