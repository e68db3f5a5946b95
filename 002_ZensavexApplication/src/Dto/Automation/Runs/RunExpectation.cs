using System;

namespace Zensavex.Application.Dto.Automation.Runs
{
    public sealed record RunExpectation(
        string Id, string ExecId, string NodeId,

        // what this is for: {kind}.{provider}, e.g. connection.listen
        string Event,

        // the binding this waits on
        string Connection,

        // the parking spot; absent, the event's key
        string Correlation,

        RunValue With,

        string Match,
        RunBaseline Baseline,

        int Generation,
        DateTimeOffset RegisteredAt,

        // the wait's outer deadline
        DateTimeOffset? Deadline,

        DateTimeOffset? RemindAt)
    {
        /// <summary>
        /// A null With passed to the constructor is stored as RunValue.EmptyMap, so readers never
        /// see null.
        /// </summary>
        private readonly RunValue _with = With ?? RunValue.EmptyMap;

        public RunValue With
        {
            get => _with;
            // Coalesced again so that a with-expression setting With to null also yields the empty
            // map.
            init => _with = value ?? RunValue.EmptyMap;
        }
    }

    public sealed record RunTimer(
        string Id, string Kind,

        // the wall-clock deadline
        DateTimeOffset DueAt,

        string ExecId, string NodeId,
        RunValue Data = null);
}
