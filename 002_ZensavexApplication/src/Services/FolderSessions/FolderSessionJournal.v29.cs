/*
 * Declares immutable journal records for folder-session events. Merge and pull-request records
 * carry a string Key, while loose-apply records share an ApplyId Guid that ties a begin record, a
 * recovery snapshot and per-operation done or failed results to one run.
 */
namespace Zensavex.Application.Services.FolderSessions;

internal sealed record RepoMergeDoneJournalRecord(System.Guid ApplyId, string Key, string Result,
    string? SessionTip = null, string? TargetBranch = null, string? MergedCommit = null) : FolderSessionJournalRecord;

internal sealed record PullRequestCreatedJournalRecord(string Key, string? Url, string SessionTip) : FolderSessionJournalRecord;

internal sealed record LooseApplyBeginJournalRecord(System.Guid ApplyId, int ItemCount) : FolderSessionJournalRecord;

internal sealed record LooseRecoverySavedJournalRecord(System.Guid ApplyId, string PlanSha256, int OpCount, int Copies,
    long Bytes) : FolderSessionJournalRecord;

/// <summary>
/// Identity and NonAtomic default to null, so a done record can be built from just ApplyId, OpId
/// and Result.
/// </summary>
internal sealed record LooseOpDoneJournalRecord(System.Guid ApplyId, int OpId, string Result,
    LooseApplyIdentity? Identity = null, bool? NonAtomic = null) : FolderSessionJournalRecord;

internal sealed record LooseOpFailedJournalRecord(System.Guid ApplyId, int OpId, string Code, int NativeError) : FolderSessionJournalRecord;
