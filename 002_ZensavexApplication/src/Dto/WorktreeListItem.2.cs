/*
 * Immutable positional record holding one worktree's listing row: git state, lock and prune flags,
 * activity times, and optional agent-session and issue links.
 */
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// Trailing parameters default to false or null, so callers may omit them.
/// </summary>
public record WorktreeListItem(
Guid Id,
Guid RepositoryId,
string Path,
string BranchName,
Sha? HeadSha,
bool IsPrimary,
bool IsLocked,
string? LockReason,
bool IsPrunable,
string? PrunableReason,
DateTime LastActivityAt,
DateTime RecentActivityAt,
bool IsAgentWorkspace = false,
int? SourceIssueNumber = null,
string? SourceIssueTitle = null,
string? HarnessKind = null,
string? CloudSessionId = null,
string? CloudSessionUrl = null,
string? SourceIssueUrl = null,
bool IsDesignatedMainCheckout = false
);
