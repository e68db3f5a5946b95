using Zensavex.Domain.Enums;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// One persisted row of <c>FolderSession</c>, with the repositories that belong to it.
/// </summary>
public sealed record FolderSessionRecord(
	Guid Id,
	Guid FolderId,
	string SessionKey,
	string DisplayName,
	string WorkspaceRoot,
	DateTime CreatedAt,
	FolderSessionState State,
	FolderSessionState? ApplyingFrom,
	FolderSessionState? RecoveryFrom,
	FolderSessionRecoveryReason? RecoveryReason,
	DateTime StateChangedAt,
	DateTime? CleanupRequestedAt,
	string HarnessKind,
	string? HarnessCommand,
	Guid? ClaudeProfileId,
	IReadOnlyList<FolderSessionRepoRecord> Repositories);

/// <summary>
/// One persisted row of <c>FolderSessionRepo</c>. <see cref="RepositoryId"/>,
/// <see cref="WorktreeId"/> and <see cref="SourceCheckoutWorktreeId"/> may be null.
/// </summary>
public sealed record FolderSessionRepoRecord(
	string SourceRelativePath,
	string SourceRepositoryPath,
	string CommonGitDir,
	string SessionWorktreePath,
	string SourceBranch,
	Sha BaselineCommit,
	string SessionBranch,
	Guid? RepositoryId,
	Guid? WorktreeId,
	Guid? SourceCheckoutWorktreeId);
