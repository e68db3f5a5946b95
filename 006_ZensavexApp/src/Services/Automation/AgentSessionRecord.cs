/*
 * Records one agent session: its harness, id, state, process identity and how it ended, tagged
 * with a schema number.
 */
namespace Zensavex.App.Services.Automation;

internal sealed record AgentSessionRecord(
    int Schema,
    string Harness,
    string SessionId,
    string State,
    int ArgsVersion,
    DateTimeOffset StartedAt,
    int? Pid,
    string ProcessName,
    DateTimeOffset? ProcessStartUtc,
    DateTimeOffset? EndedAt,
    int? ExitCode,
    string Stop)
{
    /// <summary>
    /// The schema number for the present layout of this record.
    /// </summary>
    public const int CurrentSchema = 1;
}
