namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// One scan of the session ledger, for the wind-up surface (<c>Interface/Supervision.md</c>).
/// </summary>
/// <param name="TakenUtc">The instant <see cref="SessionLedger.TakeSnapshot"/> ran.</param>
/// <param name="Abandoned">Other instances that stopped running, ascending by StartUtc.</param>
/// <param name="Crashes">Pre-crash records within retention, scoped by this build's name and by their
/// timestamps being no earlier than the earliest abandoned session less the process-start tolerance;
/// where nothing abandoned exists, empty.</param>
public sealed record SessionSnapshot(
    DateTimeOffset TakenUtc,
    IReadOnlyList<AbandonedSession> Abandoned,
    IReadOnlyList<CrashRecordFile> Crashes)
{
    /// <summary>Whether the scan found any abandoned session.</summary>
    public bool HasAbandoned => Abandoned.Count > 0;
}
