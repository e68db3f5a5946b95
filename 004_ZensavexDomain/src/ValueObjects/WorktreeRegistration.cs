using Zensavex.Domain.Enums;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// What a caller knows about a worktree it registers: the repository, branch, head, purpose and base,
/// and optionally the harness, profile, source issue and first prompt.
/// </summary>
public sealed record WorktreeRegistration(
    Guid RepositoryId,
    string? BranchName,
    Sha? HeadSha,
    WorktreePurpose Purpose,
    string? BaseBranch,
    string? HarnessKind = null,
    string? HarnessCommand = null,
    Guid? ClaudeProfileId = null,
    SourceIssueRef? SourceIssue = null,
    string? InitialPrompt = null);
