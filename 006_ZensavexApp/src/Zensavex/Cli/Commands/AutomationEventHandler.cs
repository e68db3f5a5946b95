/*
 * Checks the arguments of an automation event, reads the payload from a file when asked, limits
 * its size and compacts it as JSON, then sends one `automation.event` call to the app. When the
 * call gets no answer, the same parameters are written to the inbox spool under the data root. Bad
 * input exits 2, a failed spool write exits 3, and any other remote error exits with the code
 * mapped from that error. Every outcome is written either as a sentence or as a JSON object.
 */
using System.CommandLine;
using System.Text;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Cli.Output;

namespace Zensavex.Cli.Commands;

/// <summary>`zensavex automation event`. Bad input fails with a configuration error; when the app cannot be reached the event is
/// queued in the inbox spool and delivered when the app starts.</summary>
internal static class AutomationEventHandler
{
    /// <summary>
    /// Returns 0 when the event is delivered or queued. A non-null ceiling replaces
    /// RunVerbHandler.CallCeiling as the time limit for the call.
    /// </summary>
    public static async Task<int> RunAsync(
        IGuiClient gui, CliAutomationContext cx, string? type, string? connection, string? key, string? dedupe,
        string? payload, string? payloadFile, bool json, bool verbose, CancellationToken ct,
        TimeSpan? ceiling = null)
    {
        // A blank --type is rejected here rather than handed to the app.
        if (RunVerbHandler.Blank(type))
        {
            return Fail(cx, json, "`zensavex automation event` needs --type <event> (for example deploy.finished).", 2);
        }

        // This conflict is rejected before any file is read.
        if (payload is not null && payloadFile is not null)
        {
            return Fail(cx, json, "Pass the payload either with --payload or with --payload-file, not both.", 2);
        }

        // The file's text fills the null --payload.
        if (payloadFile is not null)
        {
            (payload, var readError) = await RunVerbHandler.ReadTextAsync(cx, payloadFile, "--payload-file", ct);
            if (readError is not null)
            {
                return Fail(cx, json, readError, 2);
            }
        }

        // The payload is relayed as compact JSON.
        string? payloadText = null;
        // A blank or missing payload is sent as a null PayloadJson.
        if (!RunVerbHandler.Blank(payload))
        {
            // The limit counts UTF-8 bytes, not characters: 600,000 two-byte characters come to
            // 1,200,000 bytes, which is over 1,048,576 and rejected.
            if (Encoding.UTF8.GetByteCount(payload) > 1048576)
            {
                return Fail(cx, json, "The payload is larger than 1 MiB.", 2);
            }

            // CompactJson returns null for invalid text and gives the reason in jsonError.
            payloadText = RunVerbHandler.CompactJson(payload, out var jsonError);
            if (payloadText is null)
            {
                return Fail(cx, json, "The payload is not valid JSON: " + jsonError, 2);
            }
        }

        // The same instant is used for OccurredAt and for the spool entry, so a queued event keeps
        // the time of this command.
        var now = cx.Clock.GetUtcNow();
        var parameters = new IpcAutomationEventParams(
            Type: type!.Trim(), Connection: RunVerbHandler.NullIfBlank(connection), Key: RunVerbHandler.NullIfBlank(key), Dedupe: RunVerbHandler.NullIfBlank(dedupe),
            PayloadJson: payloadText, OccurredAt: now);

        CliOutput.Trace(verbose, "pipe   " + gui.Endpoint, cx.Error());
        CliOutput.Trace(verbose, $"event  {parameters.Type} connection={parameters.Connection ?? "-"} key={parameters.Key ?? "-"} dedupe={parameters.Dedupe ?? "-"}", cx.Error());

        IpcAutomationEventResult? result;
        try
        {
            // A `cancelled` remote error maps to "no answer", so the event is queued below rather than failing.
            result = await RunVerbHandler.CallAsync<IpcAutomationEventResult>(gui, "automation.event", parameters, ceiling ?? RunVerbHandler.CallCeiling, ct);
        }
        catch (IpcRemoteException remote) when (remote.Error.Code == "cancelled")
        {
            result = null;
        }
        catch (IpcRemoteException remote)
        {
            return Fail(cx, json, remote.Error.Message, RunVerbHandler.CodeOf(remote.Error));
        }

        // A null result, whether returned by the call or set by the `cancelled` catch, sends the
        // event to the spool.
        if (result is null)
        {
            return Spool(cx, parameters, now, json, verbose);
        }

        // Duplicate is checked before Accepted. An accepted event names its run only when RunId is
        // non-empty.
        var line = result.Duplicate
            ? "Duplicate event: Zensavex has seen it before, nothing changed."
            : !result.Accepted ? "Event delivered; no run or workflow took it." : result.RunId is { Length: > 0 } id ? $"Event accepted (run {id})." : "Event accepted.";
        if (json)
        {
            // queued=false tells this reply apart from the spool reply, which reports queued=true.
            CliOutput.Write(new { ok = true, accepted = result.Accepted, duplicate = result.Duplicate, runId = result.RunId, queued = false, message = line }, json: true, cx.Out());
        }
        else
        {
            CliOutput.Write(line, json: false, cx.Out());
        }

        return 0;
    }

    /// <summary>Writes the event straight into the spool when the app cannot be reached.</summary>
    private static int Spool(CliAutomationContext cx, IpcAutomationEventParams parameters, DateTimeOffset now, bool json, bool verbose)
    {
        string path;
        try
        {
            path = AutomationInbox.Spool(AutomationPaths.ForDataRoot(cx.DataRoot()).InboxRoot, parameters, now);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            CliOutput.Trace(verbose, "spool error: " + exception.Message, cx.Error());
            return Fail(cx, json, "Zensavex is not running, and the event could not be queued: " + exception.Message, 3);
        }

        CliOutput.Trace(verbose, "queued " + path, cx.Error());
        if (json)
        {
            CliOutput.Write(new { ok = true, accepted = false, duplicate = false, queued = true, message = "Zensavex is not running; the event was queued and is delivered when it starts." }, json: true, cx.Out());
        }
        else
        {
            CliOutput.Write("Zensavex is not running; the event was queued and is delivered when it starts.", json: false, cx.Out());
        }

        return 0;
    }

    private static int Fail(CliAutomationContext cx, bool json, string message, int code)
    {
        return RunVerbHandler.Fail(cx, json, message, code);
    }
}
