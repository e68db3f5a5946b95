using System.Collections.Immutable;

using Microsoft.Extensions.Logging;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

public sealed partial class AutomationEventRouter
{
    /// <summary>
    /// Starts one run of a trigger's workflow on an event: once per workflow and event (the event's dedupe key is
    /// claimed for the run), asking first when <paramref name="askFirst"/> and the workflow's start policy is Ask.
    /// A schedule report gets its window in the payload. The caller holds the gate.
    /// </summary>
    private async Task<StartOutcome> StartRunAsync(WorkflowTrigger trigger, AutomationEvent e, bool askFirst, CancellationToken ct)
    {
        var workflow = trigger.Workflow;
        var key = workflow.Id + ":" + e.DedupeKey;
        if (_index.Find(key) is { } owner)
        {
            // The event already started this workflow's run: that run is the answer.
            return new StartOutcome(owner, true, null);
        }

        var confirmFirst = askFirst
            && await _settings.StartPolicyAsync(workflow.Id, ct).ConfigureAwait(false) == WorkflowStartPolicy.Ask;

        var payload = e.Payload;
        if (e.Id == "schedule" && AutomationSchedule.Read(trigger) is { } schedule)
        {
            payload = await _reportWindows.PayloadAsync(trigger, schedule, e.OccurredAt, payload, ct).ConfigureAwait(false);
        }

        var now = Now;
        var runId = _store.NewRunId();
        if (!_index.TryClaim(runId, key, out var holder))
        {
            return new StartOutcome(holder, true, null);
        }

        RunActor actor;
        try
        {
            // An event without a correlation key (a manual start) gives a run without a subject; a
            // Jira event's subject is the ticket its payload carries ("ABC-1", its project, summary
            // and url), another event's is its correlation key.
            var issue = e.Payload["issue"];
            var subject = string.IsNullOrEmpty(e.CorrelationKey)
                ? null
                : issue["key"].AsText() is { Length: > 0 } ticket
                    ? new RunSubject(e.Id, e.Connection, ticket, issue["project"].AsText(), issue["summary"].AsText(), issue["url"].AsText())
                    : new RunSubject(e.Id, e.Connection, e.CorrelationKey, null, null, null);
            var keys = string.IsNullOrEmpty(e.CorrelationKey)
                ? ImmutableArray.Create(key)
                : ImmutableArray.Create(key, e.CorrelationKey);
            var run = AutomationRun.Start(runId, workflow.Id, workflow.Hash, now, payload, subject, null, null, keys);
            actor = _runs.Create(run, workflow);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            _index.Remove(runId);
            _logger.LogError(ex, "A run of {WorkflowId} could not be created for {Event}", workflow.Id, e.Id);
            return new StartOutcome(null, false, "The run could not be stored.");
        }

        var result = await actor.SendAsync(new RunInput.Start(now, trigger.Node.Id, confirmFirst)).ConfigureAwait(false);
        _logger.LogInformation("Run {RunId} of {WorkflowId} started on {Event}{Ask}", runId, workflow.Id, e.Id,
            confirmFirst ? " (asks first)" : "");
        return result is null
            ? new StartOutcome(runId, false, "The run did not take its start.")
            : new StartOutcome(runId, true, null);
    }
}
