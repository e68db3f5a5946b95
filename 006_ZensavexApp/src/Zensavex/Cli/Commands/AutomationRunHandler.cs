/*
 * Runs two CLI verbs through the app's IPC pipe: one starts a workflow run, the other lists runs.
 * StartAsync checks every argument before contacting the app, so bad input ends with code 2
 * without launching anything. It then makes sure the app is running, sends automation.run with a
 * 30-second ceiling, and maps each outcome to an exit code. ListAsync never launches the app; it
 * sends automation.runs and prints either the raw list as JSON or a padded text table.
 */
using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;

namespace Zensavex.Cli.Commands;

/// <summary>
/// <c>zensavex automation start</c> (alias <c>run</c>) and <c>zensavex automation runs</c>: start a
/// workflow or find a ticket's run (<c>automation.run</c>), and list the runs
/// (<c>automation.runs</c>). Both need the app; <c>start</c> launches it when it is not running.
/// Exit codes as for the run verbs: 1 refused, 2 bad input, 3 the app cannot be reached.
/// </summary>
internal static class AutomationRunHandler
{
    /// <summary>Resolving a workflow and writing the new run can take longer than a run verb.</summary>
    internal static readonly TimeSpan StartCeiling = TimeSpan.FromSeconds(30);

#pragma warning disable CS0618 // automation.run and automation.event are the methods the app serves.
    public static async Task<int> StartAsync(
        IGuiClient gui, IAppLauncher launcher, CliAutomationContext cx, string? workflow, string[]? inputs,
        string? inputJson, string? issue, string? connection, bool json, bool verbose, CancellationToken ct)
    {
        // A workflow name or a ticket is enough; only when both are blank is there nothing to
        // start.
        if (RunVerbHandler.Blank(workflow) && RunVerbHandler.Blank(issue))
        {
            return RunVerbHandler.Fail(cx, json, "Name the workflow to start, or a ticket with --issue.", 2);
        }
        // The two input forms are exclusive, and passing both ends with code 2 before the app is
        // contacted.
        if (inputs is { Length: > 0 } && inputJson is not null)
        {
            return RunVerbHandler.Fail(cx, json, "Pass the input either with --input or with --input-json, not both.", 2);
        }

        string? input = null;
        if (inputs is { Length: > 0 })
        {
            // Keys compare ordinally, and a repeated key overwrites the earlier value: --input a=1
            // --input a=2 gives {"a":"2"}.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in inputs)
            {
                var eq = entry.IndexOf('=');
                // eq is -1 when there is no '=' and 0 when the key is empty ("=x"); both are
                // rejected. The key is trimmed but the value is kept as written, so "k = v" gives
                // key "k" and value " v".
                if (eq <= 0)
                {
                    return RunVerbHandler.Fail(cx, json, $"--input takes key=value; got '{entry}'.", 2);
                }
                values[entry[..eq].Trim()] = entry[(eq + 1)..];
            }
            input = JsonSerializer.Serialize(values);
        }
        else if (!RunVerbHandler.Blank(inputJson))
        {
            // CompactJson returns null for invalid JSON and reports the reason in jsonError.
            input = RunVerbHandler.CompactJson(inputJson, out var jsonError);
            if (input is null)
            {
                return RunVerbHandler.Fail(cx, json, "The input is not valid JSON: " + jsonError, 2);
            }
        }

        CliOutput.Trace(verbose, "pipe   " + gui.Endpoint, cx.Error());
        // The launch happens only after all input checks have passed.
        var (running, launchError) = await OpenHandler.EnsureRunningAsync(gui, launcher, verbose, ct, cx.Error());
        if (!running)
        {
            return RunVerbHandler.Fail(cx, json, launchError is null
                ? "Zensavex is not running and did not start in time."
                : "Zensavex is not running, and it could not be started: " + launchError, 3);
        }

        // The workflow becomes an empty string when blank, since a run can be started from a
        // ticket alone.
        var parameters = new IpcAutomationRunParams(
            RunVerbHandler.NullIfBlank(workflow) ?? string.Empty, input,
            RunVerbHandler.NullIfBlank(issue), RunVerbHandler.NullIfBlank(connection));
        IpcAutomationRunResult? result;
        try
        {
            // StartCeiling replaces the usual call ceiling, because resolving the workflow and
            // writing the run can take longer.
            result = await RunVerbHandler.CallAsync<IpcAutomationRunResult>(gui, IpcMethods.AutomationRun, parameters, StartCeiling, ct);
        }
        catch (IpcRemoteException remote)
        {
            return RunVerbHandler.Fail(cx, json, remote.Error.Message, RunVerbHandler.CodeOf(remote.Error));
        }
        if (result is null)
        {
            return RunVerbHandler.Fail(cx, json, "Zensavex did not answer.", 3);
        }
        // An answer without a RunId means the app refused the run; that is exit code 1, with the
        // app's reason when it gave one.
        if (string.IsNullOrEmpty(result.RunId))
        {
            return RunVerbHandler.Fail(cx, json, result.Refusal ?? "The run could not be started.", 1);
        }

        // The run id alone, so a script can take it: id=$(zensavex automation start …).
        CliOutput.Write(json ? new { ok = true, runId = result.RunId } : result.RunId, json, cx.Out());
        return 0;
    }
#pragma warning restore CS0618

    /// <summary>
    /// Unlike StartAsync, this never launches the app. A null result is read as the app not running
    /// and ends with code 3.
    /// </summary>
    public static async Task<int> ListAsync(
        IGuiClient gui, CliAutomationContext cx, string? workflow, bool all, bool json, bool verbose, CancellationToken ct)
    {
        CliOutput.Trace(verbose, "pipe   " + gui.Endpoint, cx.Error());
        IpcAutomationRunsResult? result;
        try
        {
            result = await RunVerbHandler.CallAsync<IpcAutomationRunsResult>(
                gui, IpcMethods.AutomationRuns, new IpcAutomationRunsParams(RunVerbHandler.NullIfBlank(workflow), all),
                RunVerbHandler.CallCeiling, ct);
        }
        catch (IpcRemoteException remote)
        {
            return RunVerbHandler.Fail(cx, json, remote.Error.Message, RunVerbHandler.CodeOf(remote.Error));
        }
        if (result is null)
        {
            return RunVerbHandler.Fail(cx, json, "Zensavex is not running.", 3);
        }

        if (json)
        {
            // In JSON mode the list is written as is, including an empty one, so scripts always
            // get an array.
            CliOutput.Write(result.Runs, json: true, cx.Out());
            return 0;
        }
        if (result.Runs.Count == 0)
        {
            CliOutput.Write(all ? "(no runs)" : "(no active runs)", json: false, cx.Out());
            return 0;
        }

        // Workflow names fall back to the id, a waiting reason is appended to the phase, and the
        // update time is shown in local time. The subject key is appended to the title in
        // brackets.
        var rows = result.Runs.Select(r => (
            Id: r.RunId,
            Workflow: string.IsNullOrWhiteSpace(r.WorkflowName) ? r.WorkflowId : r.WorkflowName,
            Phase: r.Waiting is { Length: > 0 } waiting ? $"{r.Phase} ({waiting})" : r.Phase,
            Updated: r.UpdatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            Title: r.SubjectKey is { Length: > 0 } key ? $"{r.Title} [{key}]" : r.Title)).ToList();
        // Each width is at least its header's length (RUN 3, WORKFLOW 8, PHASE 5). rows.Max cannot
        // fail here because the empty case has already returned.
        int idW = Math.Max(3, rows.Max(r => r.Id.Length));
        int workflowW = Math.Max(8, rows.Max(r => r.Workflow.Length));
        int phaseW = Math.Max(5, rows.Max(r => r.Phase.Length));
        // UPDATED is padded to 16, the length of a "yyyy-MM-dd HH:mm" value. TITLE is last and
        // unpadded, so long titles do not widen the other columns.
        var lines = new List<string>
        {
            $"{"RUN".PadRight(idW)}  {"WORKFLOW".PadRight(workflowW)}  {"PHASE".PadRight(phaseW)}  {"UPDATED",-16}  TITLE",
        };
        lines.AddRange(rows.Select(r =>
            $"{r.Id.PadRight(idW)}  {r.Workflow.PadRight(workflowW)}  {r.Phase.PadRight(phaseW)}  {r.Updated,-16}  {r.Title}"));
        CliOutput.Write(lines, json: false, cx.Out());
        return 0;
    }
}
