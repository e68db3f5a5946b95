namespace Zensavex.Application.Dto;

/// <summary>
/// Result of repository initialization.
/// </summary>
/// <param name="Path">Full path to the initialized repository.</param>
/// <param name="RepositoryId">ID of the registered repository.</param>
public record InitRepositoryResult(
    string Path,
    Guid RepositoryId
);
