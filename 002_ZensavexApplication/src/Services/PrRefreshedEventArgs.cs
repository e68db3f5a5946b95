namespace Zensavex.Application.Services;

/// <summary>
/// A repository's pull requests were refreshed.
/// </summary>
/// <param name="RepositoryId">The repository whose cached PRs changed</param>
/// <param name="BranchName">The branch the refresh concerns</param>
public sealed record PrRefreshedEventArgs(Guid RepositoryId, string BranchName);
