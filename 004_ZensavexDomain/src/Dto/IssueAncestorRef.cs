namespace Zensavex.Domain.Dto;

/// <summary>
/// Minimal identity of a parent or sub-issue — enough to display or navigate a
/// relationship without loading the ancestor's full row. Title, URL and repository
/// name may be null.
/// </summary>
public sealed record IssueAncestorRef(
    string ExternalId,
    string? Title,
    string? ExternalUrl,
    string? RepositoryName = null);
