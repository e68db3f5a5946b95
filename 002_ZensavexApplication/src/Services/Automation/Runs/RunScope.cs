using System.Globalization;
using System.Text.Json;

using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The name space a guard and a mapping read: <c>trigger</c>, <c>node.<i>id</i></c>, <c>run</c>, <c>vars</c>,
/// <c>target</c> and <c>event</c> (design 0017). One immutable value, so evaluation gets a consistent
/// snapshot even while the run mutates its members. <see cref="Node"/> is a resolver rather than an eager
/// map because the set of node views is open: any node id may be read, known only at the point of reading.
/// </summary>
public sealed record RunScope(
    RunValue Trigger,
    Func<string, RunValue> Node,
    RunValue Run,
    RunValue Vars,
    RunValue Target,
    RunValue Event)
{
    /// <summary>An empty scope: no trigger, nothing prepared, no event. A guard defaults against it.</summary>
    public static RunScope Empty { get; } = new(RunValue.Null, _ => RunValue.Null, RunValue.Null, RunValue.EmptyMap, RunValue.EmptyMap, RunValue.Null);

    /// <summary>The scope a live run presents while a node is received (design 0017 §2).</summary>
    public static RunScope For(AutomationRun run, RunValue? @event = null)
    {
        ArgumentNullException.ThrowIfNull(run);

        // The node resolver reads the run when it is called, not when the scope is built.
        return new RunScope(
            run.Trigger,
            id => NodeView(run, id),
            RunView(run),
            run.Vars,
            run.Target,
            @event ?? RunValue.Null);
    }

    /// <summary>The scope with <paramref name="event"/> replacing the event in hand.</summary>
    public RunScope WithEvent(RunValue @event) => this with { Event = @event ?? RunValue.Null };

    /// <summary>
    /// A node's view: the <c>output</c> of its latest <em>succeeded</em> execution, and the <c>status</c>,
    /// <c>exit</c>, <c>error</c> and counters of its latest execution. A node with no execution reads as
    /// <c>null</c>; a node that has not yet succeeded has a <c>null</c> output rather than an error.
    /// </summary>
    public static RunValue NodeView(AutomationRun run, string nodeId)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(nodeId);

        NodeExecution? latest = null;
        NodeExecution? succeeded = null;
        // Scans newest to oldest and stops at the first succeeded execution. Every later execution
        // of this node has already been seen by then, so latest is settled.
        for (var i = run.Executions.Length - 1; i >= 0 && succeeded is null; i--)
        {
            var execution = run.Executions[i];
            if (!string.Equals(execution.NodeId, nodeId, StringComparison.Ordinal))
            {
                continue;
            }

            // The first match from the end is the node's latest execution. Later matches leave it
            // unchanged.
            latest ??= execution;
            if (execution.Status == ExecutionStatus.Succeeded)
            {
                succeeded = execution;
            }
        }

        // An unknown or never-run node reads as null, not as a map of nulls.
        if (latest is null)
        {
            return RunValue.Null;
        }

        // Output comes from the latest success, but the other fields come from the latest
        // execution. A failed retry after a success shows the old output with the new status.
        return RunValue.Map(
        [
            ("output", succeeded?.Output ?? RunValue.Null),
            ("status", RunValue.Of(Camel(latest.Status.ToString()))),
            ("exit", RunValue.Of(latest.Exit)),
            ("error", RunValue.Of(latest.Error)),
            ("attempt", RunValue.Of(latest.Attempt)),
            ("iteration", RunValue.Of(latest.Iteration)),
            ("cycle", RunValue.Of(latest.Cycle)),
        ]);
    }

    /// <summary>The run's identity, subject and current position as a guard sees it.</summary>
    public static RunValue RunView(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        // A run without a subject shows null, not a map of empty fields.
        RunValue subject = run.Subject is null
            ? RunValue.Null
            : RunValue.Map(
            [
                ("kind", RunValue.Of(run.Subject.Kind)),
                ("connection", RunValue.Of(run.Subject.Connection)),
                ("key", RunValue.Of(run.Subject.Key)),
                ("project", RunValue.Of(run.Subject.Project)),
                ("title", RunValue.Of(run.Subject.Title)),
                ("url", RunValue.Of(run.Subject.Url)),
            ]);

        return RunValue.Map(
        [
            ("id", RunValue.Of(run.Id)),
            ("workflowId", RunValue.Of(run.WorkflowId)),
            ("branch", RunValue.Of(run.Context.Branch)),
            ("startedAt", RunValue.Of(run.Context.StartedAt.ToString("O", CultureInfo.InvariantCulture))),
            ("cycle", RunValue.Of(run.Context.Cycle)),
            ("handoffGeneration", RunValue.Of(run.Context.HandoffGeneration)),
            ("status", RunValue.Of(Camel(run.Status.ToString()))),
            ("subject", subject),
        ]);
    }

    /// <summary>
    /// Enum names read in JSON camel case. For example, "Succeeded" becomes "succeeded".
    /// </summary>
    private static string Camel(string name) => JsonNamingPolicy.CamelCase.ConvertName(name);
}
