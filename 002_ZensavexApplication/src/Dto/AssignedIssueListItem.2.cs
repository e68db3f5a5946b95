namespace Zensavex.Application.Dto;

using Zensavex.Domain.Enums;

/// <summary>
/// List-query projection for the Home page. Mirrors the fields actually rendered, so
/// EF Core can translate the query to SQL instead of pulling unused columns
/// off the wire just to discard them.
/// </summary>
public record AssignedIssueListItem(
    Guid Id,
    ProviderKind Provider,
    string ExternalId,
    int Number,
    string ExternalUrl,
    string Title,
    string RepositoryName,
    string RepositoryUrl,
    IssueState State,
    IReadOnlyList<string> Labels,
    DateTime UpdatedAt,
    DateTime LastSyncedAt,
    DateTime FirstSeenAt,
    string? Body = null,
    DateTime? PinnedAt = null,
    Guid? ParentId = null,
    IReadOnlyList<TaskImageItem>? Images = null,
    string? StatusName = null,
    bool IsPlaceholder = false,
    DateTime? DismissedAt = null,
    DateTime CreatedAt = default,
    DateTime? ReadAt = null,
    DateTime? ClosedAt = null,
    DateTime? SnoozedUntil = null);
