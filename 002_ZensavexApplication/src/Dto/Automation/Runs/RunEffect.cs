/*
 * Records one effect of a run execution.
 */
using System;

namespace Zensavex.Application.Dto.Automation.Runs
{
    /// <summary>
    /// DoneAt is nullable, so an effect can exist without a completion time.
    /// </summary>
    public sealed record RunEffect(
        string Key, string ExecId, string Kind,
        RunEffectState State, string Marker,
        DateTimeOffset IntentAt, DateTimeOffset? DoneAt,
        RunValue Result, string Error);
}
