using System;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// A worktree clone was created at the start of a prepare in case the run is abandoned.
/// </summary>
internal sealed record PrepareWorktreeCreatedJournalRecord(string Key, Guid WorktreeId) : FolderSessionJournalRecord;

/// <summary>
/// A non-repository folder was copied across during a prepare; records the number of files and bytes copied.
/// </summary>
internal sealed record PrepareLooseCopiedJournalRecord(long Files, long Bytes) : FolderSessionJournalRecord;

/// <summary>
/// Prepare finished.
/// </summary>
internal sealed record PrepareDoneJournalRecord : FolderSessionJournalRecord;

/// <summary>
/// The linked worktree for <paramref name="Key"/> was relinked onto the folder session's own integration branch at prepare time.
/// </summary>
internal sealed record RepoRelinkedJournalRecord(string Key, Guid RepositoryId, Guid WorktreeId) : FolderSessionJournalRecord;

/// <summary>
/// Cleanup is starting for the given reason.
/// </summary>
internal sealed record CleanupBeginJournalRecord(FolderSessionCleanupReason Reason) : FolderSessionJournalRecord;

/// <summary>
/// A repository's cleanup reached a terminal outcome (its FolderSessionRepositoryResult.Outcome).
/// </summary>
internal sealed record CleanupRepoJournalRecord(string Key, string Outcome) : FolderSessionJournalRecord;

/// <summary>
/// The last repository has been cleaned; cleanup is over.
/// </summary>
internal sealed record CleanupDoneJournalRecord : FolderSessionJournalRecord;

/// <summary>
/// An apply started merging the repository identified by <paramref name="Key"/>.
/// </summary>
internal sealed record RepoMergeBeginJournalRecord(Guid ApplyId, string Key) : FolderSessionJournalRecord;

/// <summary>
/// The apply produced commit <paramref name="Commit"/> for the repository identified by <paramref name="Key"/>.
/// </summary>
internal sealed record RepoCommitJournalRecord(Guid ApplyId, string Key, string Commit) : FolderSessionJournalRecord;

/// <summary>
/// A baseline snapshot: the commit it was taken at, with its file, link and byte counts.
/// </summary>
internal sealed record SnapshotBaselineJournalRecord(
    string Commit,
    int Files,
    int Links,
    long Bytes) : FolderSessionJournalRecord;
