using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>What discarding one session repo would lose, measured before a RemoveWorktree that is irreversible.</summary>
public sealed record FolderSessionRepoDiscardImpact(
    string RelativePath,
    string SessionBranch,
    string SourceBranch,
    int? UncommittedFiles,
    int? CommitsNotInSource,
    bool? MergedIntoSource,
    bool? AllCommitsOnRemote,
    WorkspacePrInfo PullRequest,
    bool CheckFailed)
{
    /// <summary>
    /// Unlike the other checks, which are null when they could not be measured, this one starts as
    /// false, so an impact built without setting it reads as no merge in progress rather than
    /// unknown. The nullable type still lets an initializer set null when the source repository
    /// could not be inspected. Because it is an init property outside the positional list, it is
    /// not part of the deconstructor, and a with expression copies its current value unless it is
    /// set again.
    /// </summary>
    public bool? MergeInProgressInSource { get; init; } = false;
}

/// <summary>
/// What discarding a session returns. Completed is whether every repository's worktree and branch came off disk. When
/// it is false the session still discards cleanly, but PathsLeftBehind names the folders that could not be removed (a
/// file a terminal was inside was held open), so the caller can tell the user those folders remain rather than
/// pretending the discard emptied the disk.
/// </summary>
public sealed record FolderSessionDiscardResult(
    bool Completed,
    IReadOnlyList<string> PathsLeftBehind,
    string Detail);

/// <summary>
/// What removing a session from the list leaves behind. Forget only deletes the record and the session links, so the
/// changes it was carrying still hold commits and worktrees that nothing will ever reach again. KeptPaths names those
/// folders, so the list can say to discard them rather than leaving them to be found by hand.
/// </summary>
public sealed record FolderSessionForgetResult(IReadOnlyList<string> KeptPaths);

/// <summary>
/// One point of progress reported while a session's folder is captured or applied. Over a large tree these operations
/// take seconds, so the UI must not sit on indeterminate feedback for the whole of it.
/// </summary>
public sealed record FolderSessionProgress(
    Guid? SessionId,
    FolderSessionPhase Phase,
    long FilesDone,
    long FilesTotal,
    long BytesDone,
    long BytesTotal,
    string CurrentItem,
    int RepositoriesDone,
    int RepositoriesTotal);

/// <summary>
/// A session digested for the reviewing screen: its changes by relationship, each repo block's file lists, and any
/// loose blocks that could not be claimed by any repo.
/// </summary>
public sealed record FolderSessionReview(
    Guid SessionId,
    FolderSessionState State,
    FolderChangeSet Changes,
    IReadOnlyList<FolderSessionReviewRepository> Repositories,
    LooseBatchBlock LooseApplyBlock);
