using System.Text.Json.Serialization;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// One fact the manager has settled, and may now rest on. Records are appended in strict
/// order and never rewritten; the sequence number and time arrive with the append, so a
/// caller names none and cannot forge either. Persisted as one flat JSON object whose
/// <c>type</c> names the kind.
/// </summary>
internal abstract record FolderSessionJournalRecord
{
    /// <summary>
    /// The record's position in the chain. Zero while unassigned.
    /// </summary>
    [JsonIgnore] public long Seq { get; init; }

    /// <summary>
    /// The instant the manager settled the fact, on the manager's clock.
    /// </summary>
    [JsonIgnore] public DateTime At { get; init; }
}

/// <summary>
/// A lifecycle move, written after the fact settles rather than when a verb is merely
/// asked for. <paramref name="Reason"/> carries a phase reason when one applies.
/// </summary>
internal sealed record StateJournalRecord(
    FolderSessionState From, FolderSessionState To, string? Reason)
    : FolderSessionJournalRecord;

/// <summary>Preparation of a folder has begun.</summary>
internal sealed record PrepareBeginJournalRecord(string SourceRoot)
    : FolderSessionJournalRecord;

/// <summary>
/// A repository moved one preparation step. Repository IDs and worktree IDs are
/// manager-owned opaque references; <paramref name="Key"/> is the repository's
/// connection key.
/// </summary>
internal sealed record PrepareRepoStepJournalRecord(
    string Key, FolderRepoPreparationStep Step, Guid? RepositoryId, Guid? WorktreeId)
    : FolderSessionJournalRecord;

/// <summary>
/// A repository was registered for, or deliberately found for, this session, and may be
/// relinked now rather than treated as a revival.
/// </summary>
internal sealed record PrepareRepoAttachedJournalRecord(
    string Key, Guid RepositoryId, bool RegisteredBySession)
    : FolderSessionJournalRecord;

/// <summary>
/// About to create the session worktree: the intent is the knowledge that the next fact
/// might not arrive.
/// </summary>
internal sealed record PrepareWorktreeIntentJournalRecord(
    string Key, string Path, string Branch, string? BaselineCommit)
    : FolderSessionJournalRecord;
