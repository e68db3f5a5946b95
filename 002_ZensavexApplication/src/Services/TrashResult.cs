namespace Zensavex.Application.Services;

/// <summary>Result of an attempt to move a path to the system trash.</summary>
public sealed record TrashResult(
    TrashOutcome Outcome,
    string? TrashedPath = null,
    string? Error = null);
