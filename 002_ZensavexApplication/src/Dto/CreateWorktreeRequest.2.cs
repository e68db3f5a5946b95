using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// Request payload for creating a worktree.
/// </summary>
/// <param name="RepositoryId">The repository to anchor the worktree on.</param>
/// <param name="TargetPath">The on-disk path of the new worktree.</param>
/// <param name="BranchName">The branch the worktree is created on.</param>
/// <param name="CreateNewBranch">Whether the branch must be created (git worktree add -b) rather than checked out.</param>
/// <param name="BaseBranch">The base branch new branches are cut from.</param>
/// <param name="TicketRef">Optional issue-tracker ticket reference.</param>
/// <param name="Purpose">User worktree or an ephemeral role-run workspace.</param>
/// <param name="SourceIssue">Provider-neutral issue a run was created from, if any.</param>
/// <param name="HarnessKind">Persisted harness backend selector (Local or Cloud identifier).</param>
/// <param name="HarnessCommand">Harness executable command or script.</param>
/// <param name="CloudSession">Persisted cloud session handle for <c>cloud:default</c> runs; cleared on local harness.</param>
/// <param name="ClaudeProfileId">Stable Zensavex <see cref="Zensavex.Domain.Entities.ClaudeProfile"/> identity select.</param>
/// <param name="InitialPrompt">Initial task prompt handed to the harness at launch.</param>
public record CreateWorktreeRequest(
    Guid RepositoryId,
    string TargetPath,
    string BranchName,
    bool CreateNewBranch,
    string BaseBranch,
    string? TicketRef = null,
    WorktreePurpose Purpose = WorktreePurpose.User,
    SourceIssueRef? SourceIssue = null,
    string? HarnessKind = null,
    string? HarnessCommand = null,
    CloudSessionRef? CloudSession = null,
    Guid? ClaudeProfileId = null,
    string? InitialPrompt = null);
