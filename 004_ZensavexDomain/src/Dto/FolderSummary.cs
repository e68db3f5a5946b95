/*
 * Immutable records form a nested read model: a folder summary holds a list of session summaries,
 * and each session holds a list of repository entries that pair a source path and branch with a
 * session worktree path and branch.
 */
using System;
using System.Collections.Generic;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// LastAgentActivityAt is nullable, so a folder with no recorded activity carries null.
/// </summary>
public sealed record FolderSummary(
    Guid Id,
    string SourceRoot,
    string DisplayName,
    DateTime AddedAt,
    string InsideRepositoryRoot,
    DateTime? LastAgentActivityAt,
    IReadOnlyList<FolderSessionSummary> Sessions);

public sealed record FolderSessionSummary(
    Guid Id,
    Guid FolderId,
    string SessionKey,
    string DisplayName,
    string WorkspaceRoot,
    FolderSessionState State,
    FolderSessionState? ApplyingFrom,
    FolderSessionState? RecoveryFrom,
    FolderSessionRecoveryReason? RecoveryReason,
    DateTime CreatedAt,
    DateTime StateChangedAt,
    DateTime? CleanupRequestedAt,
    string HarnessKind,
    Guid? ClaudeProfileId,
    IReadOnlyList<FolderSessionRepoSummary> Repos);

/// <summary>
/// RepositoryId and WorktreeId are nullable, so an entry can exist without either link;
/// BaselineCommit uses the Sha value type instead of a plain string.
/// </summary>
public sealed record FolderSessionRepoSummary(
    string SourceRelativePath,
    Guid? RepositoryId,
    Guid? WorktreeId,
    string SessionWorktreePath,
    string SourceBranch,
    Sha BaselineCommit,
    string SessionBranch);
