using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// Compact projection of a pull request for list rendering.
/// </summary>
public record PullRequestListItem(
    Guid Id,
    string ExternalId,
    string ExternalUrl,
    string Title,
    string SourceBranch,
    string TargetBranch,
    Sha SourceSha,
    PullRequestState State,
    bool AuthorIsMe,
    bool ReviewerIsMe,
    string AuthorExternalId,
    DateTime LastSyncedAt);
