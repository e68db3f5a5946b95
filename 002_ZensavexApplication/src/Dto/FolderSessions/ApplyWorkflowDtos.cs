/*
 * Immutable records that carry data for an apply workflow: a per-path selection, a blocking kind
 * with its message, a result with counts and item lists, and an analysis of an interrupted apply.
 */
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Only RelativePath is required; the other two parameters default to null when omitted.
/// </summary>
public sealed record LooseApplySelection(
    string RelativePath,
    string? OriginalRelativePath = null,
    LooseObjectFingerprint? ReviewedSession = null);

public sealed record LooseBatchBlock(LooseBatchBlockKind Kind, string Message);

public sealed record LooseApplyResult(
    LooseApplyOutcome Outcome,
    Guid? ApplyId,
    int Applied,
    int AlreadyApplied,
    IReadOnlyList<LooseApplyPreflightItem> Items,
    IReadOnlyList<LooseApplyPreflightItem> Unexpected,
    LooseBatchBlock? BatchBlock,
    string? FailureMessage,
    string? RecoveryFolder,
    FolderSessionState State);

public sealed record InterruptedApplyAnalysis(
    Guid SessionId,
    Guid? ApplyId,
    int Total,
    int Done,
    int NotStarted,
    int Unknown,
    IReadOnlyList<string> UnknownPaths,
    bool WroteAnything,
    bool CanFinish,
    bool CanRollBack,
    string? RecoveryFolder,
    string? Problem)
{
    /// <summary>
    /// These counts sit outside the positional constructor, so they are set through an object
    /// initializer and stay 0 when not given.
    /// </summary>
    public int ChangesTotal { get; init; }
    public int ChangesDone { get; init; }
    public int ChangesUndone { get; init; }
}
