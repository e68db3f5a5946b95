using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.FolderSessions;

// The service contracts the folder-session classes implement and the GUI resolves, as their
// implementations (FolderService, FolderSessionReviewService, ...) define them.

/// <summary>Folders the user added to work in, each of which may hold folder sessions.</summary>
public interface IFolderService
{
    Task<IReadOnlyList<FolderSummary>> ListAsync(CancellationToken cancellationToken = default);

    Task<FolderRootClassification> ClassifyAsync(string path, CancellationToken cancellationToken = default);

    Task<FolderSummary> AddFolderAsync(
        string canonicalPath,
        bool allowInsideRepository,
        CancellationToken cancellationToken = default);

    Task RemoveFolderAsync(Guid folderId, CancellationToken cancellationToken = default);
}

/// <summary>The review of a folder session: its loose files' changes and each repository's.</summary>
public interface IFolderSessionReviewService
{
    Task<FolderSessionReview> GetReviewAsync(
        Guid sessionId,
        FolderChangeRefresh refresh,
        CancellationToken cancellationToken = default);

    Task<LooseFileDiff> GetLooseFileDiffAsync(
        Guid sessionId,
        FolderChangeKey key,
        CancellationToken cancellationToken = default);

    Task<byte[]> ReadLooseBlobAsync(
        Guid sessionId,
        string blobId,
        long maxBytes,
        CancellationToken cancellationToken = default);

    Task<FolderSessionChangeCount> GetChangeCountAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);
}

/// <summary>Brings a session repository's branch back into the folder's checkout.</summary>
public interface IFolderSessionIntegrationService
{
    Task<RepoGroupIntegrationFacts> GetFactsAsync(
        Guid sessionId, Guid sessionWorktreeId, CancellationToken cancellationToken = default);

    Task<RepoMergeOutcome> MergeIntoSourceAsync(RepoMergeRequest request);

    Task<RepoMergeOutcome> ReconcileMergeAsync(
        Guid sessionId, Guid sessionWorktreeId, CancellationToken cancellationToken = default);

    Task RecordPullRequestAsync(
        Guid sessionId, Guid sessionWorktreeId, string pullRequestUrl, CancellationToken cancellationToken = default);
}

/// <summary>Copies a folder's loose files into a session while it is prepared.</summary>
internal interface IFolderSessionMaterializer
{
    Task<FolderMaterializeSummary> CopyLooseFilesAsync(
        FolderMaterializeRequest request,
        ILooseBaselineWriter writer,
        IProgress<FolderMaterializeProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>Gives each repository of a folder session its own worktree, and takes it away again.</summary>
internal interface IFolderSessionRepoProvider
{
    Task<IReadOnlyList<DiscoveredRepository>> VerifySourcesAsync(
        IReadOnlyList<DiscoveredRepository> scanned, bool continueFromCommittedHead,
        CancellationToken cancellationToken = default);

    IReadOnlyList<ManifestRepository> Plan(
        FolderSessionPaths paths, IReadOnlyList<DiscoveredRepository> repositories);

    Task<ManifestRepository> RegisterAsync(ManifestRepository planned, FolderSessionContext context);

    Task<ManifestRepository> CreateWorktreeAsync(
        ManifestRepository registered, FolderSessionContext context, CancellationToken cancellationToken = default);

    Task<ManifestRepository> EnsureRowAsync(ManifestRepository record, FolderSessionContext context);

    Task<FolderRepoRemovalResult> RemoveAsync(
        ManifestRepository record, string workspaceRoot,
        FolderRepoBranchDisposal branch, FolderSessionContext context);
}
