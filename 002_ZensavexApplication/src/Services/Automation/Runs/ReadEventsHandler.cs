using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// read-events pulls pending events: whatever came in since this node last read
// them, or since the run started, optionally filtered by event id. `consume` removes what it returns,
// so the next receiver reads only what arrived after it.
internal sealed class ReadEventsHandler : IRunNodeHandler
{
    public static ReadEventsHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var ids = node.GetList("events");
        // Without an explicit `since`, the window starts where this node's own previous execution
        // ended, so repeated visits do not return the same events twice.
        var since = Since(context, node, visit.Execution.Id);

        // An empty `events` list means every event id is accepted. The result is oldest first,
        // whatever order the pending list holds.
        var events = context.Run.PendingEvents
            .Where(e => (ids.IsEmpty || ids.Contains(e.Id, StringComparer.Ordinal)) && e.OccurredAt >= since)
            .OrderBy(e => e.OccurredAt)
            .ToList();

        if (node.GetBoolean("consume") == true && events.Count > 0)
        {
            // Removal goes by dedupe key rather than by object, so any other pending entry sharing
            // a key with a returned event is dropped as well.
            var keys = events.Select(e => e.DedupeKey).ToHashSet(StringComparer.Ordinal);
            context.Run = context.Run with { PendingEvents = context.Run.PendingEvents.RemoveAll(e => keys.Contains(e.DedupeKey)) };
        }

        // The timestamp is written in round-trip ("O") format with the invariant culture, so
        // downstream comparisons do not depend on the host's locale.
        RunList list = RunValue.List(events.Select(e => RunValue.Map([
            ("id", RunValue.Of(e.Id)),
            ("occurredAt", RunValue.Of(e.OccurredAt.ToString("O", CultureInfo.InvariantCulture))),
            ("source", RunValue.Of(e.Source)),
            ("payload", e.Payload),
        ])));

        return new NodeOutcome.Continue("next", RunValue.Map([
            ("events", list),
            ("count", RunValue.Of((long)events.Count)),
        ]));
    }

    // from runStart: the whole process; otherwise only what arrived since this node last ran, or since
    // the handoff or the start of the run when it has not run before.
    private static DateTimeOffset Since(RunStepContext context, WorkflowNode node, string selfExecId)
    {
        if (string.Equals(node.GetText("since"), "runStart", StringComparison.Ordinal))
            return context.Run.Context.StartedAt;

        // Executions are scanned newest first. The current execution is skipped, otherwise every
        // visit would find itself and read nothing.
        var previous = context.Run.Executions;
        for (var i = previous.Length - 1; i >= 0; i--)
        {
            var execution = previous[i];
            if (string.Equals(execution.NodeId, node.Id, StringComparison.Ordinal) &&
                !string.Equals(execution.Id, selfExecId, StringComparison.Ordinal))
                return execution.EndedAt ?? execution.StartedAt;
        }

        return context.Run.Context.Handoff?.At ?? context.Run.Context.StartedAt;
    }
}
