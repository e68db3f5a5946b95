using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The run store: everything under {secureRoot}/automation/runs/ — folders, atomic record writes
// (tmp + rename), and the read paths (locate by id across shards via an in-process hint map,
// rebuilt lazily).
public interface IRunStore
{
    // The identifier the store mints for a new run.
    string NewRunId();
    // Reserves a run path before its record exists.
    string ReserveRunId(RunReservation reservation);
    /// <summary>
    /// Releases only when the stored reservation matches expected; false otherwise, so a newer
    /// holder is kept.
    /// </summary>
    bool ReleaseReservation(string runId, RunReservation expected);
    /// <summary>
    /// Null when no reservation is held for the id.
    /// </summary>
    RunReservation ReadReservation(string runId);
    /// <summary>
    /// Each reservation with the path it reserved.
    /// </summary>
    IReadOnlyList<(string path, RunReservation reservation)> ListReservations();

    /// <summary>
    /// Finds the run's folder across shards.
    /// </summary>
    Task<RunLocation> LocateAsync(string runId, CancellationToken ct);
    /// <summary>
    /// Every run not yet archived.
    /// </summary>
    Task<IReadOnlyList<AutomationRun>> LoadActiveAsync(CancellationToken ct);
    // Recent finished runs, newest first, bounded by the limit: a single bad directory name or its
    // record is skipped, never fatal.
    Task<IReadOnlyList<AutomationRun>> LoadArchivedAsync(int limit, CancellationToken ct);

    /// <summary>
    /// Reads the record itself.
    /// </summary>
    Task<AutomationRun> ReadAsync(string runId, CancellationToken ct);
    /// <summary>
    /// Readers see the old or the new record, never a partial one.
    /// </summary>
    void Save(AutomationRun run);    // temp-rename under the store's lock
    /// <summary>
    /// Each append is flushed to disk, so a crash keeps every entry written before it.
    /// </summary>
    void AppendJournal(string runId, RunJournalEntry entry); // NDJSON, fsync per append
    /// <summary>
    /// Stores the exact workflow text the run started with, so later edits to the workflow do not
    /// change the run.
    /// </summary>
    void PinWorkflow(string runId, string workflowText); // definition-pinning
    Task<string> ReadPinnedWorkflowAsync(string runId, CancellationToken ct);

    // true = folder moved into the archive; false = folder unexpectedly gone.
    bool Archive(string runId);
    // true = moved back under active/; false = already active.
    bool Reactivate(string runId);
    // The one archived folder carrying this key, or null.
    string FindArchived(string correlationKey);
    // Every archived folder whose name carries the given prefix/suffix.
    IReadOnlyList<string> FindAllArchived(string prefix, string suffix);

    /// <summary>
    /// Path only; nothing is created.
    /// </summary>
    string RunFolder(string runId);
    /// <summary>
    /// Path only; EnsureExecFolder creates it.
    /// </summary>
    string ExecFolder(StepKey key);
    /// <summary>
    /// Creates the execution folder when absent and returns its path.
    /// </summary>
    string EnsureExecFolder(StepKey key);
    // History rows for records the reader proved unusable—file absent, wrongly shaped, implausible,
    // too large, or malformed beyond recovery. Listing them does not repair or reassign them.
    IReadOnlyList<UnreadableRun> ListUnreadable();

    // Spooled deliveries waiting to be consumed.
    IReadOnlyList<SpooledEvent> ReadInbox();
    /// <summary>
    /// Pass the item as read, so a delivery spooled after the read is kept.
    /// </summary>
    void RemoveSpooled(SpooledEvent spooled); // consume exactly what was read
}
