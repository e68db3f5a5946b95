/*
 * Immutable request data for registering a worktree on a repository, where the source issue,
 * harness, profile and prompt are optional.
 */
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto;

/// <summary>
/// The last five parameters default to null, so callers may omit them, and record equality compares
/// all ten values.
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
