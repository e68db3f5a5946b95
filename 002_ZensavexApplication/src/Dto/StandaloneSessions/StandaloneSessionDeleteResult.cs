namespace Zensavex.Application.Dto.StandaloneSessions;

/// <summary>
/// Outcome of deleting a standalone session record.
/// </summary>
public sealed record StandaloneSessionDeleteResult(
    StandaloneSessionDeleteOutcome Outcome,
    string Error);
