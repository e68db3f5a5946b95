using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Reads a repository's reflog and creates a branch at a reflog entry, so a tip
/// that a ref has since moved off can be recovered.
/// </summary>
public interface IReflogService
{
    /// <summary>
    /// Returns up to <paramref name="max"/> reflog entries for <paramref name="refName"/>,
    /// most recent first. <paramref name="refName"/> is either <c>"HEAD"</c>
    /// or a fully-qualified local ref like <c>"refs/heads/feat/x"</c>.
    /// </summary>
    Task<IReadOnlyList<ReflogEntry>> ListAsync(Guid repositoryId, string refName, int max, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates <paramref name="branchName"/> at <paramref name="sha"/>.
    /// </summary>
    Task CreateBranchFromAsync(Guid repositoryId, string branchName, string sha, CancellationToken cancellationToken = default);
}
