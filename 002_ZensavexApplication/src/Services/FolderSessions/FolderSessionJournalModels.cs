namespace Zensavex.Application.Services.FolderSessions;

using System;
using System.Text.Json.Serialization;
using Zensavex.Domain.Enums;

/// <summary>
/// One undo step within an apply run, keyed by ApplyId and OpId; Result is kept as free text, so
/// its values are set wherever this record is written.
/// </summary>
internal sealed record LooseRollbackOpJournalRecord(Guid ApplyId, int OpId, string Result) : FolderSessionJournalRecord;

/// <summary>
/// Rollback's own apply-lifecycle journal family.
/// </summary>
internal sealed record LooseApplyDoneJournalRecord(Guid ApplyId, int Applied, int AlreadyApplied) : FolderSessionJournalRecord;
internal sealed record LooseApplyRolledBackJournalRecord(Guid ApplyId) : FolderSessionJournalRecord;
/// <summary>
/// Unconfirmed counts operations whose outcome the run could not confirm.
/// </summary>
internal sealed record LooseApplyNeedsRecoveryJournalRecord(Guid ApplyId, int Unconfirmed) : FolderSessionJournalRecord;
/// <summary>
/// ApplyId is nullable here and in the dismissal record, so an interrupted run or dismissed prompt
/// can be logged without a known apply.
/// </summary>
internal sealed record LooseApplyInterruptedJournalRecord(Guid? ApplyId) : FolderSessionJournalRecord;
internal sealed record LooseRecoveryDismissedJournalRecord(Guid? ApplyId, FolderSessionRecoveryReason Reason) : FolderSessionJournalRecord;

/// <summary>
/// Internal-only torn-tail marker.
/// </summary>
internal sealed record TornTailSealedJournalRecord : FolderSessionJournalRecord;

/// <summary>
/// Journal entry whose <c>Type</c> is not a known record, kept as its raw JSON.
/// </summary>
internal sealed record UnknownJournalRecord(string Type, string RawJson) : FolderSessionJournalRecord;
