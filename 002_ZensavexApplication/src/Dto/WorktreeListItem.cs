using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// Serializable one-per-worktree shape for the HTTP API.
/// </summary>
/// <remarks>
/// Optional <see cref="HeadSha"/> is <c>null</c> for the orphan worktree
/// (a repo initialized with no commits).
/// </remarks>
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
    // Cross-reference fields; null / false when the worktree has no
    // linked issue or is not an agent workspace.
    int? SourceIssueNumber = null,
    string? SourceIssueTitle = null,
    string? HarnessKind = null,
    string? CloudSessionId = null,
    string? CloudSessionUrl = null,
    string? SourceIssueUrl = null,
    bool IsDesignatedMainCheckout = false,
    string? AgentTitle = null,
    string? PromptTitle = null,
    bool IsFolderSession = false);
