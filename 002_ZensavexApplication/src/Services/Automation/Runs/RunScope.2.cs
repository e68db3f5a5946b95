using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The named scopes an expression and a template render against (design §7.1): one record per
/// scope root, each a <see cref="RunValue"/>, plus <see cref="Event"/> only on a hook run —
/// absent elsewhere (Elements §6: unset data is absent, never null).
/// </summary>
/// <param name="Trigger">The trigger's normalized payload.</param>
/// <param name="Node">A node, by id, to its result view (<see cref="NodeView"/>).</param>
/// <param name="Run">The run summary (<see cref="RunView"/>).</param>
/// <param name="Vars">The run's variables.</param>
/// <param name="Target">The staged subject.</param>
/// <param name="Event">The bound hook payload — non-null on a hook run only.</param>
public sealed record RunScope(
    RunValue Trigger,
    Func<string, RunValue> Node,
    RunValue Run,
    RunValue Vars,
    RunValue Target,
    RunValue Event)
{
    /// <summary>The empty scope — every root absent, the placeholder scope of a prepare-only run.</summary>
    public static RunScope Empty { get; } = new(
        Trigger: RunValue.Null,
        Node: _ => RunValue.Null,
        Run: RunValue.Null,
        Vars: RunValue.EmptyMap,
        Target: RunValue.EmptyMap,
        Event: RunValue.Null);

    /// <summary>Builds the scope for <paramref name="run"/>; <paramref name="event"/> binds a hook payload.</summary>
    public static RunScope For(AutomationRun run, RunValue? @event = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        // `Node` captures `run` and rebuilds the view on each lookup, so repeated lookups redo the
        // scan.
        return new RunScope(
            Trigger: run.Trigger,
            Node: nodeId => NodeView(run, nodeId),
            Run: RunView(run),
            Vars: run.Vars,
            Target: run.Target,
            Event: @event ?? RunValue.Null);
    }

    /// <summary>This scope with the hook's event payload bound (<c>null</c> → absent).</summary>
    public RunScope WithEvent(RunValue? @event) => this with { Event = @event ?? RunValue.Null };

    /// <summary>
    /// A node's result view: the latest SUCCEEDED attempt's output — absent when it never
    /// succeeded (a failed or skipped node) — with <c>status</c>/<c>exit</c>/<c>error</c> from
    /// the latest attempt of either outcome. A node that never ran is absent (defaulting is
    /// <c>??</c>'s job).
    /// </summary>
    public static RunValue NodeView(AutomationRun run, string nodeId)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(nodeId);

        NodeExecution? latest = null;
        NodeExecution? success = null;
        // The last executions of this node — the latest attempt of each outcome.
        for (int index = run.Executions.Length - 1; index >= 0 && success is null; index--)
        {
            NodeExecution execution = run.Executions[index];
            if (!string.Equals(execution.NodeId, nodeId, StringComparison.Ordinal))
            {
                continue;
            }

            // Walking backwards, the first match is the newest attempt, so `??=` keeps it and
            // ignores older ones.
            latest ??= execution;
            if (execution.Status == ExecutionStatus.Succeeded)
            {
                // Because the scan goes newest to oldest, this is the newest success. It may be
                // older than `latest` when a later retry failed.
                success = execution;
            }
        }

        // A node with no execution yields absent rather than a map of absent fields, so `??` in an
        // expression can supply a default.
        if (latest is null)
        {
            return RunValue.Null;
        }

        // Output and the remaining fields can come from different attempts. For example, if
        // attempt 2 succeeded and attempt 3 failed, output is from attempt 2 while status, exit,
        // error and attempt are from attempt 3.
        return RunValue.Map(
        [
            ("output", success?.Output ?? RunValue.Null),
            ("status", RunValue.Of(Camel(latest.Status.ToString()))),
            ("exit", RunValue.Of(latest.Exit)),
            ("error", RunValue.Of(latest.Error)),
            ("attempt", RunValue.Of(latest.Attempt)),
            ("iteration", RunValue.Of(latest.Iteration)),
            ("cycle", RunValue.Of(latest.Cycle)),
        ]);
    }

    /// <summary>The run's summary view — camelCase keys, UTC timestamp text.</summary>
    public static RunValue RunView(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A run without a subject exposes `subject` as absent, not as an empty map.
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
        // `startedAt` uses the round-trip "O" format with invariant culture, so the text does not
        // depend on the server's locale.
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

    /// <summary>An enum name camelCased — <c>"Succeeded"</c> → <c>"succeeded"</c>.</summary>
    private static string Camel(string name) => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(name);
}
