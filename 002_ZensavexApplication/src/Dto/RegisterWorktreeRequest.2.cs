using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// Input shape for creating a worktree record.
/// Does not carry the Claude session id.
/// </summary>
public record RegisterWorktreeRequest(
    Guid RepositoryId,
    string Path,
    string BranchName,
    WorktreePurpose Purpose,
    string BaseBranch,
    SourceIssueRef? SourceIssue = null,
    string? HarnessKind = null,
    string? HarnessCommand = null,
    Guid? ClaudeProfileId = null,
    string? InitialPrompt = null);
