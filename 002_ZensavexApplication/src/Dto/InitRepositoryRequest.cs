namespace Zensavex.Application.Dto;

/// <summary>
/// Repository initialization request.
/// </summary>
/// <param name="Path">Path to the directory to initialize as a repository.</param>
/// <param name="DefaultBranch">Optional default branch name (uses git default if not specified).</param>
/// <param name="GitignoreContent">Optional gitignore content to create (null to skip).</param>
public record InitRepositoryRequest(
    string Path,
    string? DefaultBranch = null,
    string? GitignoreContent = null
);
