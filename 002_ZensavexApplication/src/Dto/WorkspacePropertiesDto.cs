#nullable enable
namespace Zensavex.Application.Dto;

using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

/// <summary>Projection of a worktree for the Workspace shell.</summary>
public sealed record WorkspacePropertiesDto(
    Guid WorktreeId,
    string Path,
    string BranchName,
    string BaseBranch,
    WorktreePurpose Purpose,
    DateTime CreatedAt,
    DateTime LastActivityAt,
    string? TicketRef,
    SourceIssueRef? SourceIssue,
    WorkspacePrInfo? PullRequest,
    string? CloudSessionUrl = null,
    WorkspaceClaudeAccount? ClaudeAccount = null,
    string? HarnessCommand = null,
    string? InitialPrompt = null);
