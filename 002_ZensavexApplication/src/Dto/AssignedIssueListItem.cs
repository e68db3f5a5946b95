using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Read-only view of an assigned issue for inbox rendering. Mirrors the fields of
/// <see cref="Zensavex.Domain.WorkItem"/>; <see cref="Body"/> carries the platform description.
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
