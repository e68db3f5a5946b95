namespace Zensavex.App.Services.Automation;

/// <summary>
/// The on-disk record of one wrapped agent session, <c>&lt;StateDir&gt;\&lt;name&gt;.json</c>: written
/// when the session starts, with the end stamped onto it when the terminal closes.
/// </summary>
/// <param name="Schema">The record format version; an unknown one is ignored, not misread.</param>
/// <param name="Harness">"claude", "codex", or "custom".</param>
/// <param name="SessionId">The agent's own session id, found after the process starts; null until then and when no id exists.</param>
/// <param name="State">"Running" until the end is stamped, "Stopped" after.</param>
/// <param name="ArgsVersion">The built-in args version this session was launched from.</param>
/// <param name="StartedAt">When the session was launched.</param>
/// <param name="Pid">The agent process id; null when no process could be identified.</param>
/// <param name="ProcessName">The process name at launch, used to confirm the pid still refers to the same process.</param>
/// <param name="ProcessStartUtc">The process start time at launch; the strict half of the identity check.</param>
/// <param name="EndedAt">When the terminal closed; null while still running.</param>
/// <param name="ExitCode">The process exit code; null while still running.</param>
/// <param name="Stop">How it stopped; null while still running.</param>
internal sealed record AgentSessionRecord(
    int Schema,
    string Harness,
    string? SessionId,
    string State,
    int ArgsVersion,
    DateTimeOffset StartedAt,
    int? Pid,
    string? ProcessName,
    DateTimeOffset? ProcessStartUtc,
    DateTimeOffset? EndedAt,
    int? ExitCode,
    string? Stop)
{
    /// <summary>The record format version this build writes and understands.</summary>
    public const int CurrentSchema = 1;
}
