using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Applies loose-file sessions back onto the source folder.</summary>
public interface ILooseFileApplyService
{
    /// <summary>Imports the selected changes into the source folder.</summary>
    Task<LooseApplyResult> ApplyAsync(
        LooseApplyRequest request,
        IProgress<LooseApplyProgress>? progress = null,
        CancellationToken cancelBeforeFirstWrite = default);

    /// <summary>Compares the selected changes with their current source files before import.</summary>
    Task<LooseApplyPreflight> PreflightAsync(
        Guid sessionId,
        IReadOnlyList<LooseApplySelection> selection,
        LooseHashing hashing,
        CancellationToken cancellationToken = default);

    /// <summary>Reports how a session's folder relates to its unfinished apply, if any.</summary>
    Task<InterruptedApplyAnalysis> AnalyzeInterruptedAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>Finishes an apply a crash interrupted, applying only what its journal verifies.</summary>
    Task<LooseApplyResult> ResumeInterruptedAsync(
        Guid sessionId,
        IProgress<LooseApplyProgress>? progress = null);

    /// <summary>Undoes an interrupted apply, restoring every byte of the folder it touched.</summary>
    Task<LooseApplyResult> RollBackInterruptedAsync(
        Guid sessionId,
        IProgress<LooseApplyProgress>? progress = null);
}

/// <summary>
/// Outcome strings for apply operations. Named constants, so a mistyped result fails to compile
/// rather than falling through a string comparison in every consumer.
/// </summary>
internal static class LooseApplyOpResults
{
    /// <summary>
    /// These strings are the whole outcome vocabulary for an apply operation; consumers compare
    /// against the constants, so a new outcome means adding a constant here, never a literal
    /// elsewhere.
    /// </summary>
    public const string Applied = "applied";
    /// <summary>
    /// The operation found its target already in the wanted state, so it counts as done without a
    /// write.
    /// </summary>
    public const string Already = "already";
    public const string Kept = "kept";
    public const string Restored = "restored";
    /// <summary>
    /// The outcome could not be verified from what is on disk, so it is reported apart from applied
    /// or restored.
    /// </summary>
    public const string Unconfirmed = "unconfirmed";
}
