/*
 * Immutable PR snapshot for a workspace. The properties panel shows ExternalId, Title, State and
 * TargetBranch, opens ExternalUrl, and compares instances by value.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

public sealed record WorkspacePrInfo(
    Guid Id,
    Guid WorktreeId,
    Guid RepositoryId,
    string ExternalId,
    ProviderKind Provider,
    string Title,
    PullRequestState State,
    string? SourceBranch,
    string? TargetBranch,
    DateTime LastSyncedAt,
    string? AuthorName,
    string? AuthorLogin,
    string? AuthorAvatarUrl,
    string? ExternalUrl);
