/*
 * Immutable summary of one repository: identity, path, branch, status, worktree count and
 * timestamps.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Parameters after LastSeenAt are optional; when omitted, Visibility and AddedAt take their type's
/// default value.
/// </summary>
public record RepositoryListItem(
    Guid Id,
    string CanonicalPath,
    string DisplayName,
    string DefaultBranch,
    RepositoryStatus Status,
    ProviderHint ProviderHint,
    int WorktreeCount,
    DateTime LastSeenAt,
    bool IsBare = false,
    RepositoryVisibility Visibility = default,
    DateTime? LastAgentActivityAt = null,
    string? OriginGroup = null,
    DateTime AddedAt = default,
    string? WebUrl = null,
    ProviderKind? WebProvider = null);
