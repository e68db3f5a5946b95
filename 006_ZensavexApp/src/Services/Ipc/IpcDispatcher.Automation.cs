using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Ipc;

/// <summary>
/// <c>automation.*</c>: starting a workflow run and listing the runs. Both
/// ops answer at once, without waiting on the run itself.
/// </summary>
internal sealed partial class IpcDispatcher
{
    /// The message sent with the <c>failed</c> code when the automation
    /// services aren't registered.
    internal const string AutomationUnavailableMessage = "Automation isn't available.";

    /// <summary>
    /// Starts a workflow and answers with its run at once, or starts (or
    /// finds) the run for a ticket. A ticket's run takes no input.
    /// </summary>
    private async Task<IpcResponse> HandleAutomationRunAsync(
        JsonElement paramsElement, CancellationToken ct)
    {
        // Params must be a JSON object; null or missing params throw a JsonException, which the
        // dispatcher answers as bad_request.
        var req = Deserialize<IpcAutomationRunParams>(paramsElement);
        // Blank and whitespace-only values count as absent, so "  " names no workflow.
        var workflow = string.IsNullOrWhiteSpace(req.Workflow)
            ? null : req.Workflow.Trim();
        var issueKey = string.IsNullOrWhiteSpace(req.IssueKey)
            ? null : req.IssueKey.Trim();
        // At least one of workflow or ticket is required; both may be given, and then the ticket
        // path is taken with the resolved workflow.
        if (workflow is null && issueKey is null)
            return Error("bad_request", "Name the workflow to start, or a ticket.");

        RunValue? input = null;
        if (!string.IsNullOrWhiteSpace(req.InputJson))
        {
            // Input is checked before the automation services are looked up, so a malformed
            // request is refused as bad_request even when automation is unavailable.
            if (issueKey is not null)
                return Error("bad_request", "A ticket's run takes no input.");
            if (!RunValue.TryParseJson(req.InputJson, out var parsed))
                return Error("bad_request", "The input is not valid JSON.");
            // Only an object is accepted as input: a JSON array, string or number parses but is
            // refused here.
            if (parsed is not RunMap)
                return Error("bad_request", "The input must be one JSON object.");
            input = parsed;
        }

        // The ingress is optional in the container; its absence is answered with the failed code,
        // not an exception.
        var (ingress, refusal) = AutomationPort<IAutomationIngress>();
        if (ingress is null) return refusal!;

        if (workflow is not null)
        {
            // A name shared by several workflows is not an error at the protocol level: it answers
            // ok with a null run id and the message listing the ids.
            var (id, message) = await ResolveWorkflowAsync(workflow, ct);
            if (id is null) return Ok(new IpcAutomationRunResult(null, message));
            workflow = id;
        }

        var connection = string.IsNullOrWhiteSpace(req.Connection) ? null : req.Connection.Trim();
        // When only a ticket is given, workflow stays null here; the null-forgiving operator hides
        // that, and the ingress receives null.
        var result = issueKey is not null
            ? await ingress.StartOrFindForIssueAsync(connection, issueKey, workflow!, ct)
            : await ingress.StartAsync(workflow!, input, ct);
        // A null run id always carries a message: the ingress's refusal, or a generic one when it
        // gave none.
        return Ok(new IpcAutomationRunResult(
            result.RunId,
            result.RunId is null ? result.Refusal ?? "The run could not be started." : null));
    }

    /// <summary>
    /// The runs, in one reading of the state — every run, or the still-live
    /// ones.
    /// </summary>
    private async Task<IpcResponse> HandleAutomationRunsAsync(
        JsonElement paramsElement, CancellationToken ct)
    {
        // Params are optional for this op: a missing or non-object value lists the live runs of
        // every workflow.
        var req = paramsElement.ValueKind == JsonValueKind.Object
            ? Deserialize<IpcAutomationRunsParams>(paramsElement)
            : new IpcAutomationRunsParams(null, false);
        var (query, refusal) = AutomationPort<IWorkflowRunQuery>();
        if (query is null) return refusal!;

        var workflow = string.IsNullOrWhiteSpace(req.Workflow) ? null : req.Workflow.Trim();
        if (workflow is not null)
        {
            // Resolved by the same rule as a run's start — an unknown name matches nothing.
            var (id, message) = await ResolveWorkflowAsync(workflow, ct);
            // Unlike a run's start, a name shared by several workflows is refused here with
            // not_found and the list of ids.
            if (id is null) return Error("not_found", message ?? $"No workflow is called “{workflow}”.");
            workflow = id;
        }
        var runs = await query.ListAsync(workflow, req.IncludeFinished, ct);
        var rows = new List<IpcAutomationRunRow>();
        // Rows keep the order the query returns them in.
        foreach (var run in runs) rows.Add(RowOf(run));
        return Ok(new IpcAutomationRunsResult(rows));
    }

    /// The registered service, or the refusal to send when there is none.
    private (T?, IpcResponse?) AutomationPort<T>() where T : class
    {
        // The service is resolved on every call, so nothing is cached between requests.
        if (_services.GetService<T>() is { } port) return (port, null);
        return (null, Error("failed", AutomationUnavailableMessage));
    }

    /// <summary>
    /// The id a workflow is published under — its name, when that is what
    /// was given and names it alone. <c>(null, message)</c> says why there
    /// is no single workflow to use.
    /// </summary>
    private async Task<(string? Id, string? Message)> ResolveWorkflowAsync(
        string workflow, CancellationToken ct)
    {
        // Without the library there is nothing to match a name against, so
        // the value is taken as an id.
        if (_services.GetService<IWorkflowLibrary>() is not { } library)
            return (workflow, null);
        // An exact id match wins over a name match, so a workflow whose id equals another's name
        // is always the one chosen.
        var workflows = await library.ListAsync(ct);
        if (workflows.Any(w => string.Equals(w.Id, workflow, StringComparison.Ordinal)))
            return (workflow, null);
        // Names are trimmed and compared ignoring case; ids are compared exactly.
        var named = workflows.Where(w =>
            string.Equals(w.Name?.Trim(), workflow, StringComparison.OrdinalIgnoreCase)).ToList();
        // An unknown name is passed through as though it were an id, so the service that receives
        // it decides what to do with it.
        return named.Count switch
        {
            1 => (named[0].Id, null),
            0 => (workflow, null),
            _ => (null,
                $"Several workflows are called “{workflow}”: name one by its id " +
                $"({string.Join(", ", named.Select(w => w.Id))})."),
        };
    }

    /// One run, in the vocabulary the wire uses.
    private static IpcAutomationRunRow RowOf(WorkflowRunSummary run) =>
        new(
            run.RunId,
            run.WorkflowId,
            run.WorkflowName,
            run.Title,
            JsonNamingPolicy.CamelCase.ConvertName(run.Phase.ToString()),
            run.StartedAt,
            run.UpdatedAt,
            run.SubjectKey,
            run.CurrentNodeId,
            run.Waiting?.Label,
            run.Cycle);

    /// <summary>
    /// A registered TimeProvider takes precedence, which lets event timestamps be fixed.
    /// </summary>
    private DateTimeOffset Now() =>
        (_services.GetService<TimeProvider>() ?? TimeProvider.System).GetUtcNow();
}
