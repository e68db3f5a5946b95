namespace Zensavex.Application.Services.Diagnostics;

/// <summary>One abandoned instance, materialized at snapshot time (<c>Interface/Supervision.md</c>).</summary>
/// <param name="MarkerPath">The ledger entry's full path, for the move at acknowledgment.</param>
/// <param name="Pid">The abandoned process's id.</param>
/// <param name="AppVersion">The writer's version, carried to the wind-up surface.</param>
public sealed record AbandonedSession(string MarkerPath, int Pid, DateTimeOffset StartUtc,
    DateTimeOffset ProcessStart, string AppVersion);
