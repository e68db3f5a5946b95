using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto.FolderSessions;

// one row per repository the agent changed, or a distinct session-preparation problem that cannot yet identify
// a repository.
public sealed record FolderSessionReviewRepository(
    string RelativePath,
    Guid? RepositoryId,
    Guid? WorktreeId,
    string SourceBranch,
    Sha? Baseline,
    int? ChangeCount,
    WorkspaceReview Review,
    string BlockedReason
);
