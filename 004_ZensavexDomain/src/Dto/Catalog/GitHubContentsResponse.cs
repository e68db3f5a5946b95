namespace Zensavex.Domain.Dto.Catalog;

/// <summary>Minimal projection of a GitHub repository: its star count.</summary>
public sealed record GitHubRepoStars(long Stars);

/// <summary>One entry from a GitHub tree listing.</summary>
public sealed record GitHubTreeEntry(
    string Path,
    string Type,
    long? Size,
    string? Mode);
