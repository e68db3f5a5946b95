/*
 * Immutable positional record holding one pull request's identifiers, branches, source commit,
 * state, the current user's author or reviewer role, and last sync time.
 */
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// Record equality compares all twelve members, so two items that differ only in LastSyncedAt are
/// not equal.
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
