using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// One Git repository found while scanning a folder session's source — a
/// standalone clone or a linked worktree. <c>RegisteredRepositoryId</c> is the
/// already-registered repository this maps to, else null.
/// </summary>
public sealed record DiscoveredRepository(
    string RelativePath,
    string SourceCheckoutPath,
    string RegistrationPath,
    string GitDir,
    string CommonGitDir,
    bool IsLinkedWorktree,
    string HeadBranch,
    Sha HeadSha,
    int UncommittedEntryCount,
    int FileCount,
    long TotalBytes,
    Guid? RegisteredRepositoryId);
