/*
 * Implements the run subcommands an agent uses to talk to its workflow run. Each public verb
 * validates its options, returning 2 without sending anything on bad input. It then builds an
 * IpcRunVerbParams with Verb, which stamps the run, step, token, directory, session and a client
 * id, and passes it to SendAsync. SendAsync calls the app through CallAsync with a ten-second
 * ceiling: an answer is printed, a refusal exits 1, and no answer, a timeout or a "cancelled"
 * error hands the verb to Queue, which appends it to the outbox file. StatusAsync only reads,
 * through RunStatus, and never queues.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Cli.Output;

namespace Zensavex.Cli.Commands;

/// <summary>
/// The <c>zensavex run …</c> verbs a workflow run's agent calls. Each one is a <c>run.verb</c> call
/// on the running app, made on behalf of the step named by the agent's environment
/// (<c>ZENSAVEX_RUN_ID</c>, <c>ZENSAVEX_RUN_EXEC</c>, <c>ZENSAVEX_RUN_TOKEN</c>); without them the
/// app matches a step continued in a terminal by its session or folder. When the app does not
/// answer, the call is appended to the run's outbox (<c>ZENSAVEX_RUN_OUTBOX</c>) and delivered
/// later; its client id keeps a resend from acting twice.
/// Exit codes: 0 done or queued, 1 refused by the run, 2 bad input, 3 neither delivered nor queued.
/// </summary>
internal static class RunVerbHandler
{
    /// <summary>How long one call waits for the app before it counts as unanswered.</summary>
    internal static readonly TimeSpan CallCeiling = TimeSpan.FromSeconds(10);

    /// <summary>The largest stage result or event payload, in UTF-8 bytes.</summary>
    internal const int MaxJsonBytes = 1024 * 1024;

    /// <summary>
    /// These are the accepted values for --kind and --status; OneOf compares after lowercasing and
    /// builds its error text from this order, joining the last entry with "or".
    /// </summary>
    private static readonly string[] StepKinds = ["work", "check", "action", "note"];
    private static readonly string[] StepStatuses = ["running", "done", "failed", "skipped"];

    /// <summary>
    /// Relaxed escaping keeps characters such as non-ASCII letters unescaped when CompactJson
    /// re-serialises a result.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static Task<int> StepAddAsync(
        IGuiClient gui, CliAutomationContext cx, string? title, string? kind, string? status, string? detail,
        string? id, bool json, bool verbose, CancellationToken ct)
    {
        // Validation failures return a completed task with exit 2, so nothing reaches the app or
        // the outbox.
        if (Blank(title))
        {
            return Task.FromResult(Fail(cx, json, "`zensavex run step add` needs --title \"<what you do>\".", 2));
        }
        if (!OneOf(kind, StepKinds, "--kind", out var kindValue, out var kindError))
        {
            return Task.FromResult(Fail(cx, json, kindError, 2));
        }
        if (!OneOf(status, StepStatuses, "--status", out var statusValue, out var statusError))
        {
            return Task.FromResult(Fail(cx, json, statusError, 2));
        }

        // The client id doubles as the step's id, so the id printed below is the step's even when
        // the call is only queued.
        var own = NullIfBlank(id);
        // When --id is given it is both Id and ClientId; otherwise a fresh "s-" id becomes the
        // ClientId and Id stays null, so the app sees no caller-chosen id.
        var verb = Verb(cx, IpcRunVerbOps.StepAdd, own ?? NewStepId()) with
        {
            Id = own,
            Title = title!.Trim(),
            Kind = kindValue,
            Status = statusValue,
            Detail = NullIfBlank(detail),
        };
        // The printed id prefers the one the app returns, then the caller's --id, then the
        // generated client id.
        return SendAsync(gui, cx, verb, stepId => stepId ?? own ?? verb.ClientId!, json, verbose, ct);
    }

    public static Task<int> StepUpdateAsync(
        IGuiClient gui, CliAutomationContext cx, string id, string? status, string? result, string? link,
        bool json, bool verbose, CancellationToken ct)
    {
        if (Blank(id))
        {
            return Task.FromResult(Fail(cx, json, "`zensavex run step update` needs the id `zensavex run step add` printed.", 2));
        }
        if (!OneOf(status, StepStatuses, "--status", out var statusValue, out var statusError))
        {
            return Task.FromResult(Fail(cx, json, statusError, 2));
        }

        // No client id is passed, so Verb makes a new GUID and each run of this command is a
        // separate call to the app.
        var verb = Verb(cx, IpcRunVerbOps.StepUpdate) with
        {
            Id = id.Trim(),
            Status = statusValue,
            Result = NullIfBlank(result),
            Url = NullIfBlank(link),
        };
        return SendAsync(gui, cx, verb, _ => $"Step {id.Trim()} updated.", json, verbose, ct);
    }

    public static Task<int> ExpectAsync(
        IGuiClient gui, CliAutomationContext cx, string? eventName, string? on, string[]? match, string? note,
        bool json, bool verbose, CancellationToken ct)
    {
        if (Blank(eventName))
        {
            return Task.FromResult(Fail(cx, json, "`zensavex run expect` needs --event <event> (for example pr.checks.passed).", 2));
        }

        // Pairs go into an ordinal SortedDictionary, which gives a stable key order; a repeated
        // key keeps its last value, keys are trimmed but values are not, and an entry with no "="
        // or a leading "=" is rejected. Example: "repo=api" and "branch= main" give {branch: "
        // main", repo: "api"}.
        var pairs = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in match ?? [])
        {
            var eq = entry.IndexOf('=');
            if (eq <= 0)
            {
                return Task.FromResult(Fail(cx, json, $"--match takes key=value; got '{entry}'.", 2));
            }
            pairs[entry[..eq].Trim()] = entry[(eq + 1)..];
        }

        // The note is the step the run shows for the wait.
        var verb = Verb(cx, IpcRunVerbOps.Expect) with
        {
            Event = eventName!.Trim(),
            On = NullIfBlank(on),
            Match = pairs.Count == 0 ? null : pairs,
            Detail = NullIfBlank(note),
        };
        // Ref adds the id the app returned in parentheses; a queued expect has no Id, so its
        // message carries no reference.
        return SendAsync(gui, cx, verb,
            x => $"Wait registered{Ref(x)}. End your turn now; Zensavex resumes you when {verb.Event} arrives.",
            json, verbose, ct);
    }

    public static Task<int> AskAsync(
        IGuiClient gui, CliAutomationContext cx, string? questionOption, string? questionArgument, string[]? options,
        string? recommend, string? context, bool json, bool verbose, CancellationToken ct)
    {
        // The --question option wins over the positional argument when both are present, and
        // either one is trimmed.
        var question = NullIfBlank(questionOption) ?? NullIfBlank(questionArgument);
        if (question is null)
        {
            return Task.FromResult(Fail(cx, json, "`zensavex run ask` needs the question (as its argument or with --question).", 2));
        }

        // Listed drops blank options and sends null instead of an empty list.
        var verb = Verb(cx, IpcRunVerbOps.Ask) with
        {
            Question = question,
            Options = Listed(options),
            Recommendation = NullIfBlank(recommend),
            Context = NullIfBlank(context),
        };
        return SendAsync(gui, cx, verb,
            q => $"Question asked{Ref(q)}. End your turn now; the answer comes as the next message.",
            json, verbose, ct);
    }

    public static Task<int> ProposeAsync(
        IGuiClient gui, CliAutomationContext cx, string? changeOption, string? changeArgument, string? reason,
        string[]? options, bool json, bool verbose, CancellationToken ct)
    {
        // As with ask, the --change option wins over the positional argument.
        var change = NullIfBlank(changeOption) ?? NullIfBlank(changeArgument);
        if (change is null)
        {
            return Task.FromResult(Fail(cx, json, "`zensavex run propose` needs the change (as its argument or with --change).", 2));
        }

        var verb = Verb(cx, IpcRunVerbOps.Propose) with
        {
            Change = change,
            Reason = NullIfBlank(reason),
            Options = Listed(options),
        };
        return SendAsync(gui, cx, verb,
            q => $"Proposal sent{Ref(q)}. End your turn now; the decision comes as the next message.",
            json, verbose, ct);
    }

    public static Task<int> LinkAsync(
        IGuiClient gui, CliAutomationContext cx, string? kind, string? url, string? title,
        bool json, bool verbose, CancellationToken ct)
    {
        if (Blank(url))
        {
            return Task.FromResult(Fail(cx, json, "`zensavex run link` needs --url <link>.", 2));
        }

        // An explicit kind is lowercased; otherwise KindOfUrl derives one from the URL's path
        // segments.
        var verb = Verb(cx, IpcRunVerbOps.Link) with
        {
            Kind = NullIfBlank(kind)?.ToLowerInvariant() ?? KindOfUrl(url!),
            Url = url!.Trim(),
            Title = NullIfBlank(title),
        };
        return SendAsync(gui, cx, verb, _ => $"Linked {verb.Kind} {verb.Url}.", json, verbose, ct);
    }

    public static async Task<int> FinishAsync(
        IGuiClient gui, CliAutomationContext cx, string? status, string? summary, string? output, string? outputFile,
        bool json, bool verbose, CancellationToken ct)
    {
        // Status defaults to "ok" and is compared after lowercasing, so "FAILED" is accepted while
        // the error message shows the raw value.
        var state = NullIfBlank(status)?.ToLowerInvariant() ?? "ok";
        if (state is not ("ok" or "failed"))
        {
            return Fail(cx, json, $"--status is ok or failed; got '{status}'.", 2);
        }
        // The two sources are exclusive even when one is empty, because this check tests for null,
        // not for blank text.
        if (output is not null && outputFile is not null)
        {
            return Fail(cx, json, "Pass the result either with --output or with --output-file, not both.", 2);
        }
        if (outputFile is not null)
        {
            (output, var readError) = await ReadTextAsync(cx, outputFile, "--output-file", ct);
            if (readError is not null)
            {
                return Fail(cx, json, readError, 2);
            }
        }

        string? outputJson = null;
        if (!Blank(output))
        {
            // The limit applies to the UTF-8 size of the raw text before compaction, so a result
            // just over 1 MiB is refused even if compacting would shrink it.
            if (Encoding.UTF8.GetByteCount(output) > MaxJsonBytes)
            {
                return Fail(cx, json, "The result is larger than 1 MiB.", 2);
            }
            // A blank output leaves OutputJson null; any other text must parse as JSON and is sent
            // re-serialised on one line.
            outputJson = CompactJson(output, out var jsonError);
            if (outputJson is null)
            {
                return Fail(cx, json, "The result is not valid JSON: " + jsonError, 2);
            }
        }

        var verb = Verb(cx, IpcRunVerbOps.Finish) with
        {
            Status = state,
            Summary = NullIfBlank(summary),
            OutputJson = outputJson,
        };
        return await SendAsync(gui, cx, verb,
            _ => state == "failed" ? "The stage is reported as failed. End your turn now." : "The stage is finished. End your turn now.",
            json, verbose, ct);
    }

    public static async Task<int> StatusAsync(
        IGuiClient gui, CliAutomationContext cx, bool json, bool verbose, CancellationToken ct)
    {
        // Verb is used only to read the same transport fields (run, step, token, directory,
        // session); its op and client id are discarded.
        var origin = Verb(cx, IpcRunVerbOps.StepAdd);
        var parameters = new IpcRunStatusParams(origin.RunId, origin.Exec, origin.Token, origin.Cwd, origin.SessionId);
        CliOutput.Trace(verbose, "pipe   " + gui.Endpoint, cx.Error());

        IpcRunStatusResult? status;
        try
        {
            status = await CallAsync<IpcRunStatusResult>(gui, IpcMethods.RunStatus, parameters, CallCeiling, ct);
        }
        catch (IpcRemoteException remote)
        {
            return Fail(cx, json, remote.Error.Message, CodeOf(remote.Error));
        }
        // No answer or a timeout means the app cannot be reached; unlike the verbs, a status
        // request is not queued and exits 3.
        if (status is null)
        {
            return Fail(cx, json, "Zensavex is not running.", 3);
        }

        if (json)
        {
            CliOutput.Write(new
            {
                ok = true,
                runId = status.RunId,
                exec = status.Exec,
                stage = status.Stage,
                state = status.State,
                steps = status.Steps,
                pendingQuestion = status.PendingQuestion,
            }, json: true, cx.Out());
            return 0;
        }

        var lines = new List<string>
        {
            $"Run    {status.RunId}" + (status.Exec is null ? "" : $"  step {status.Exec}"),
            $"Stage  {status.Stage} ({status.State})",
        };
        // Steps are printed in their string form, indented under a heading, and the heading is
        // left out when there are none.
        if (status.Steps is { Count: > 0 })
        {
            lines.Add("Steps:");
            lines.AddRange(status.Steps.Select(s => "  " + s));
        }
        if (!Blank(status.PendingQuestion))
        {
            lines.Add("Waiting for an answer to: " + status.PendingQuestion);
        }
        CliOutput.Write(lines, json: false, cx.Out());
        return 0;
    }

    /// <summary>Sends one verb, queues it when the app does not answer, and prints the outcome.</summary>
    private static async Task<int> SendAsync(
        IGuiClient gui, CliAutomationContext cx, IpcRunVerbParams verb, Func<string?, string> line,
        bool json, bool verbose, CancellationToken ct)
    {
        CliOutput.Trace(verbose, "pipe   " + gui.Endpoint, cx.Error());
        CliOutput.Trace(verbose, $"verb   {verb.Op} run={Dash(verb.RunId)} step={Dash(verb.Exec)} client={verb.ClientId}", cx.Error());

        IpcRunVerbResult? result;
        try
        {
            result = await CallAsync<IpcRunVerbResult>(gui, IpcMethods.RunVerb, verb, CallCeiling, ct);
        }
        catch (IpcRemoteException remote) when (remote.Error.Code == "cancelled")
        {
            // The app is shutting down: the call waits in the outbox like an unanswered one.
            result = null;
        }
        catch (IpcRemoteException remote)
        {
            // Other errors from the app map to exit codes through CodeOf, for example "not_found"
            // to 1.
            return Fail(cx, json, remote.Error.Message, CodeOf(remote.Error));
        }

        // A null result covers both an app that is not running and one that did not answer within
        // CallCeiling.
        if (result is null)
        {
            return Queue(cx, verb, line, json, verbose);
        }

        // A refusal joins the run's message with each field error on its own indented line; exit 1
        // separates it from the input errors that exit 2.
        if (!result.Accepted)
        {
            var message = result.Error ?? "The run refused the call.";
            if (result.FieldErrors is { Count: > 0 } problems)
            {
                message += Environment.NewLine + string.Join(Environment.NewLine, problems.Select(p => "  " + p));
            }
            return Fail(cx, json, message, 1);
        }

        // The text gets the id the app returned, while the JSON id falls back to IdOf when the app
        // returned none.
        var text = line(result.Id);
        if (json)
        {
            CliOutput.Write(new { ok = true, id = result.Id ?? IdOf(verb), queued = false, message = text }, json: true, cx.Out());
        }
        else
        {
            CliOutput.Write(text, json: false, cx.Out());
        }
        return 0;
    }

    private static int Queue(
        CliAutomationContext cx, IpcRunVerbParams verb, Func<string?, string> line, bool json, bool verbose)
    {
        // Without ZENSAVEX_RUN_OUTBOX in the environment there is nowhere to store the call, so it
        // ends with exit 3.
        var outbox = cx.Read(ZensavexEnvironment.RunOutbox);
        if (outbox is null)
        {
            return Fail(cx, json, "Zensavex is not running, and this agent has no run outbox to queue the call in.", 3);
        }

        try
        {
            // Only IO, access and argument errors are caught here; any other exception propagates
            // to the caller.
            RunVerbOutbox.Append(outbox, verb);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            CliOutput.Trace(verbose, "outbox error: " + exception.Message, cx.Error());
            return Fail(cx, json, "Zensavex is not answering, and the call could not be queued: " + exception.Message, 3);
        }

        CliOutput.Trace(verbose, "queued " + outbox, cx.Error());
        // A queued call still exits 0; its id comes from IdOf, since the app has not assigned one.
        var text = line(IdOf(verb));
        if (json)
        {
            CliOutput.Write(new { ok = true, id = IdOf(verb), queued = true, message = text }, json: true, cx.Out());
        }
        else
        {
            CliOutput.Write(text, json: false, cx.Out());
            // The notice goes to stderr through Trace with verbose forced on, so stdout holds only
            // the result line.
            CliOutput.Trace(true, "Zensavex is not answering; the call is queued and delivered when it does.", cx.Error());
        }
        return 0;
    }

    /// <summary>The verb's transport fields, from the agent's environment; a missing value is empty.</summary>
    private static IpcRunVerbParams Verb(CliAutomationContext cx, string op, string? clientId = null) => new(
        op,
        cx.Read(ZensavexEnvironment.RunId) ?? string.Empty,
        cx.Read(ZensavexEnvironment.RunExec) ?? string.Empty,
        cx.Read(ZensavexEnvironment.RunToken) ?? string.Empty,
        cx.CurrentDirectory(),
        SessionId: cx.Read("CLAUDE_CODE_SESSION_ID"),
        ClientId: clientId ?? Guid.NewGuid().ToString("N"));

    /// <summary>A step id in the run's own form: <c>s-</c> and 8 hex digits.</summary>
    private static string NewStepId() => "s-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));

    /// <summary>
    /// Only step add has an id before the app answers: the caller's --id or else the generated
    /// client id; other verbs give their Id, which is null unless set, as it is for step update.
    /// </summary>
    private static string? IdOf(IpcRunVerbParams verb) =>
        verb.Op == IpcRunVerbOps.StepAdd ? verb.Id ?? verb.ClientId : verb.Id;

    private static string Ref(string? id) => id is null ? "" : $" ({id})";

    /// <summary>
    /// Empty transport fields show as "-" in the verbose trace.
    /// </summary>
    private static string Dash(string value) => value.Length == 0 ? "-" : value;

    private static IReadOnlyList<string>? Listed(string[]? values)
    {
        // Blank entries are dropped and the rest trimmed; an empty result becomes null.
        var kept = (values ?? []).Where(v => !Blank(v)).Select(v => v.Trim()).ToList();
        return kept.Count == 0 ? null : kept;
    }

    private static bool OneOf(
        string? value, string[] allowed, string option, out string? normalized, [NotNullWhen(false)] out string? error)
    {
        // A missing or blank value returns true with a null normalized value, so the option stays
        // unset.
        normalized = NullIfBlank(value)?.ToLowerInvariant();
        error = null;
        if (normalized is null || allowed.Contains(normalized, StringComparer.Ordinal))
        {
            return true;
        }
        // Example: kind "x" gives "--kind is work, check, action or note; got 'x'.", quoting the
        // value as the caller typed it.
        error = $"{option} is {string.Join(", ", allowed[..^1])} or {allowed[^1]}; got '{value}'.";
        return false;
    }

    /// <summary>The kind a link's URL shows: a pull request, a merge request, an issue, else a document.</summary>
    private static string KindOfUrl(string url)
    {
        // The checks run in this order on case-insensitive substrings, so a URL containing both
        // "/merge_requests/" and "/issues/" is "mr".
        if (url.Contains("/merge_requests/", StringComparison.OrdinalIgnoreCase))
        {
            return "mr";
        }
        if (url.Contains("/pull/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/pullrequest/", StringComparison.OrdinalIgnoreCase))
        {
            return "pr";
        }
        if (url.Contains("/issues/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/browse/", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/issue/", StringComparison.OrdinalIgnoreCase))
        {
            return "issue";
        }
        return "doc";
    }

    internal static bool Blank([NotNullWhen(false)] string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Surviving values are trimmed, so callers get either null or non-blank trimmed text.
    /// </summary>
    internal static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// One call with a ceiling: an app that does not answer within it counts as no answer (null),
    /// like an app that is not running. An error the app answers with is thrown.
    /// </summary>
    internal static async Task<T?> CallAsync<T>(
        IGuiClient gui, string method, object parameters, TimeSpan ceiling, CancellationToken ct) where T : class
    {
        // The linked source cancels on either the caller's token or the ceiling, and the catch
        // filter tells them apart: a timeout returns null, while cancellation by the caller
        // rethrows.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ceiling);
        try
        {
            return await gui.InvokeAsync<T>(method, parameters, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The exit code of an error the app answered with, as <see cref="CliOutput.MapIpcError"/> sets it.</summary>
    internal static int CodeOf(IpcError error) => error.Code switch
    {
        "not_found" => 1,
        "bad_request" => 2,
        "cancelled" => 130,
        _ => 2,
    };

    /// <summary>Reports a failure: a JSON object on stdout with <c>--json</c>, a line on stderr otherwise.</summary>
    internal static int Fail(CliAutomationContext cx, bool json, string message, int code)
    {
        // With --json the failure goes to stdout as {ok: false, error}, so a JSON caller reads one
        // object from stdout whether the call succeeds or fails.
        if (json)
        {
            CliOutput.Write(new { ok = false, error = message }, json: true, cx.Out());
        }
        else
        {
            CliOutput.Error(message, cx.Error());
        }
        return code;
    }

    /// <summary>Reads a file named on the command line, or stdin for <c>-</c>; the error says why it could not.</summary>
    internal static async Task<(string? Text, string? Error)> ReadTextAsync(
        CliAutomationContext cx, string path, string option, CancellationToken ct)
    {
        try
        {
            // A path of "-" means standard input, read to the end as UTF-8.
            if (path == "-")
            {
                using var reader = new StreamReader(cx.OpenStandardInput(), new UTF8Encoding(false));
                return (await reader.ReadToEndAsync(ct), null);
            }
            // Relative paths resolve against cx.CurrentDirectory().
            return (await File.ReadAllTextAsync(Path.GetFullPath(path, cx.CurrentDirectory()), ct), null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The message names the option and the path so that FinishAsync can pass it to Fail
            // with exit 2; other exception types propagate.
            return (null, $"Cannot read {option} {path}: {exception.Message}");
        }
    }

    /// <summary>The JSON text on one line, or null with the parser's complaint.</summary>
    internal static string? CompactJson(string text, out string? error)
    {
        try
        {
            // Parsing and then serialising the root element drops insignificant whitespace, so '{
            // "a": 1 }' becomes {"a":1}.
            using var document = JsonDocument.Parse(text);
            error = null;
            return JsonSerializer.Serialize(document.RootElement, CompactOptions);
        }
        catch (JsonException exception)
        {
            // Only JsonException is caught, and its parser message becomes the error that
            // FinishAsync appends to its "not valid JSON" text.
            error = exception.Message;
            return null;
        }
    }
}
