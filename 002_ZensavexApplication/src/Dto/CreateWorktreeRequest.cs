/*
 * Immutable request record for creating a worktree, where only the first five values are required
 * and the rest default to null or to a feature purpose.
 */
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

public record CreateWorktreeRequest(
    Guid RepositoryId,
    string TargetPath,
    string BranchName,
    bool CreateNewBranch,
    string BaseBranch,
    string? TicketRef = null,
    WorktreePurpose Purpose = WorktreePurpose.Feature,
    SourceIssueRef? SourceIssue = null,
    string? HarnessKind = null,
    string? HarnessCommand = null,
    CloudSessionRef? CloudSession = null,
    Guid? ClaudeProfileId = null,
    string? InitialPrompt = null);
