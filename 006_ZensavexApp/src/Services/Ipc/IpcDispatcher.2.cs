using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Ipc;

internal sealed class IpcDispatcher
{
    internal const string AutomationOffMessage = "Automation is turned off.";

    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    /// <summary>The receiving instance's identity nonce (sent out in the ping reply); null when the
    /// caller didn't supply one.</summary>
    private readonly string? _serverInstanceId;
    /// <summary>Whether a <c>zensavex --new-instance</c> may displace this instance (sent out in the
    /// ping reply); null when the caller didn't say.</summary>
    private readonly bool? _displaceable;
    /// <summary>
    /// The most recent <c>agent.event</c> that reached the log. Comparison is exact equality;
    /// <c>Message</c> and <c>TranscriptPath</c> are left out ON PURPOSE so a ticking transcript
    /// line can't defeat it.
    /// </summary>
    private static readonly object AgentEventLogGate = new();
    private static (AgentEventKind Kind, string? Cwd, string? SessionId, string? AgentId,
        string? NotificationType, string? Error, bool? Interrupted)? _lastLoggedAgentEvent;

    /// <summary>
    /// One verb from the CLI's run token. The app decides; the CLI copies the outcome. A call for
    /// some OTHER step is answered <c>forbidden</c> — that's how a misconfigured agent learns it
    /// can't speak for the run.
    /// </summary>
    private async Task<IpcResponse> HandleRunVerbAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcRunVerbParams>(paramsElement);
        if (string.IsNullOrWhiteSpace(req.Op) ||
            !IpcRunVerbOps.All.Contains(req.Op, StringComparer.Ordinal))
            return Error("bad_request", $"Unknown run verb '{req.Op}'.");
        if (req.Cwd is null)
            return Error("bad_request", "A run verb needs its working directory.");
        // A run's answer is a small JSON value. A megabyte is far more than any such answer is for;
        // the size is judged on the encoded bytes.
        var outputJson = req.OutputJson;
        // The limit is 1,048,576 UTF-8 bytes, not characters: 400,000 three-byte characters
        // (1,200,000 bytes) are refused though the string length is under a million.
        if (outputJson is not null &&
            System.Text.Encoding.UTF8.GetByteCount(outputJson) > 1024 * 1024)
            return Error("bad_request", "The result is larger than 1 MiB.");
        var (gateway, failure) = await AutomationPortAsync<IRunAgentGateway>(ct);
        if (gateway is null) return failure!;
        var result = await gateway.ApplyAsync(RunVerb.FromIpc(req), ct);
        // A forbidden result is turned into an error code and logged; any other outcome, including
        // the gateway's own failures, is returned inside an ok reply.
        if (result.Forbidden)
        {
            _logger.LogWarning("Refused run verb {Op} for run {RunId} execution {Exec}: the token is not the execution's",
                req.Op, req.RunId ?? "-", req.Exec ?? "-");
            return Error("forbidden", result.Error ?? "The token is not this step's.");
        }
        return Ok(result.ToIpc());
    }

    /// <summary>
    /// What a Zensavex run wants of a token it holds: the status of the step this agent runs, or
    /// <c>not_found</c> when no step of a run matches it.
    /// </summary>
    private async Task<IpcResponse> HandleRunStatusAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcRunStatusParams>(paramsElement);
        if (req.Cwd is null)
            return Error("bad_request", "A run verb needs its working directory.");
        var (gateway, failure) = await AutomationPortAsync<IRunAgentGateway>(ct);
        if (gateway is null) return failure!;
        var status = await gateway.StatusAsync(RunVerbOrigin.FromIpc(req), ct);
        // A null status is the only path to not_found; the gateway decides which step matches.
        return status is null
            ? Error("not_found", "No step of a Zensavex run matches this agent.")
            : Ok(status.ToIpc());
    }

    /// <summary>
    /// One notice for the run engine. It acts only while the automation is on. A refused event
    /// doesn't fail loudly: the caller still gets a normal answer, just <c>accepted=false</c>.
    /// </summary>
    private async Task<IpcResponse> HandleAutomationEventAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcAutomationEventParams>(paramsElement);
        if (string.IsNullOrWhiteSpace(req.Type))
            return Error("bad_request", "An event needs a type.");
        // Run values are summaries, not output dumps: anything past a megabyte is refused rather
        // than parsed.
        if (req.PayloadJson is not null &&
            System.Text.Encoding.UTF8.GetByteCount(req.PayloadJson) > 1024 * 1024)
            return Error("bad_request", "The payload is larger than 1 MiB.");

        var (ingress, failure) = await AutomationPortAsync<IAutomationIngress>(ct);
        if (ingress is null) return failure!;

        AutomationEvent evt;
        try
        {
            // Parsing the payload may throw JsonException or ArgumentException; both become
            // bad_request here, before the event reaches the ingress.
            evt = AutomationEvents.FromIpc(req, Now(), "cli");
        }
        catch (JsonException)
        {
            return Error("bad_request", "The payload is not valid JSON.");
        }
        catch (ArgumentException ex)
        {
            return Error("bad_request", ex.Message);
        }
        var result = await ingress.PublishAsync(evt, ct);
        // Accepted and Duplicate are passed through as given, so a refused or repeated event still
        // answers ok.
        return Ok(new IpcAutomationEventResult(result.Accepted, result.Duplicate, result.RunId));
    }

    /// <summary>
    /// Start a copy of a workflow (<c>zensavex automation run …</c>): named by its <c>wf_</c> id, or
    /// by its name when that is unique, with its first input — shaped JSON object, or nothing when
    /// the workflow needs none. A bad input, an unknown workflow and a missing input are all
    /// returned as text for the CLI to repeat, never the start machinery's own phrasing.
    /// </summary>
    private async Task<IpcResponse> HandleAutomationRunAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcAutomationRunParams>(paramsElement);
        var workflow = string.IsNullOrWhiteSpace(req.Workflow) ? null : req.Workflow.Trim();
        var issueKey = string.IsNullOrWhiteSpace(req.IssueKey) ? null : req.IssueKey.Trim();
        // A workflow or a ticket is being started; naming neither is refused plainly.
        if (workflow is null && issueKey is null)
            return Error("bad_request", "Name the workflow to start, or a ticket.");

        RunValue? input = null;
        if (!string.IsNullOrWhiteSpace(req.InputJson))
        {
            // The input check runs before the automation switch is consulted, so a bad input is
            // reported even while automation is off.
            if (issueKey is not null)
                return Error("bad_request", "A ticket's run takes no input.");
            // Parsed here so a bad one costs a message, not a wake-up that chokes on it later.
            if (!RunValue.TryParseJson(req.InputJson!, out var parsed))
                return Error("bad_request", "The input is not valid JSON.");
            // Scalars and arrays parse as JSON but are refused; only an object can be a workflow's
            // first input.
            if (parsed is not RunMap)
                return Error("bad_request", "The input must be one JSON object.");
            input = parsed;
        }

        var (ingress, failure) = await AutomationPortAsync<IAutomationIngress>(ct);
        if (ingress is null) return failure!;
        if (workflow is not null)
        {
            // A unique name is redeemed for its id, so the run runs the exact definition that was
            // looked up.
            var (resolved, refusal) = await ResolveWorkflowAsync(workflow, ct);
            // An ambiguous name is answered as a successful reply carrying the refusal text, not
            // as an error code, so the CLI prints it the same way as an engine refusal.
            if (resolved is null)
                return Ok(new IpcAutomationRunResult(null, refusal));
            workflow = resolved;
        }

        var connection = string.IsNullOrWhiteSpace(req.Connection) ? null : req.Connection.Trim();
        // With a ticket the workflow may still be null; the null-forgiving operator only silences
        // the compiler and the ingress gets null when no workflow was named.
        var started = issueKey is not null
            ? await ingress.StartOrFindForIssueAsync(connection, issueKey, workflow!, ct)
            : await ingress.StartAsync(workflow!, input, ct);
        // A start with no run id and no refusal text still carries a message, so the CLI never
        // shows an empty reason.
        return Ok(new IpcAutomationRunResult(started.RunId, started.RunId is not null ? null : started.Refusal ?? "The run could not be started."));
    }

    /// <summary>
    /// Automation's ports, or the words a closed automation speaks in. ON PURPOSE: every automation
    /// command goes through this, so an IPC surface added later cannot forget the check.
    /// </summary>
    private async Task<(T? Port, IpcResponse? Denied)> AutomationPortAsync<T>(CancellationToken ct) where T : class
    {
        var settings = _services.GetService<IAutomationSettings>();
        var port = _services.GetService<T>();
        // A missing settings service, a missing port and a disabled switch all produce the same
        // "failed" answer, so a caller can't tell an unregistered port from automation being off.
        if (settings is null || port is null || !await settings.IsEnabledAsync(ct))
            return (null, Error("failed", AutomationOffMessage));
        return (port, null);
    }

    /// <summary>
    /// An exact <c>wf_…</c> id resolves as itself; anything else matches a name
    /// case-insensitively: exactly one becomes its id, none passes through as given, several
    /// say THAT and name the ids to choose by.
    /// </summary>
    private async Task<(string? Id, string? Refusal)> ResolveWorkflowAsync(string workflow, CancellationToken ct)
    {
        var library = _services.GetService<IWorkflowLibrary>();
        // Without a library nothing can be looked up, so the text passes through as if it were an
        // id.
        if (library is null) return (workflow, null);
        var entries = await library.ListAsync(ct);
        // The id match is checked first and is case-sensitive, so an id always wins over a
        // workflow whose name happens to equal it.
        if (entries.Any(e => string.Equals(e.Id, workflow, StringComparison.Ordinal)))
            return (workflow, null);
        // Names are trimmed before comparing but the lookup text was already trimmed by the
        // caller; two entries named "Build" and " build " count as two matches.
        var matches = entries.Where(e => string.Equals(e.Name?.Trim(), workflow, StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count switch
        {
            1 => (matches[0].Id, null),
            0 => (workflow, null),
            _ => (null, $"Several workflows are called “{workflow}”: name one by its id ({string.Join(", ", matches.Select(e => e.Id))}).")
        };
    }

    /// <summary>
    /// Zensavex's list of runs, for <c>zensavex automation list</c>, optionally narrowed to one workflow
    /// and optionally including finished runs.
    /// </summary>
    private async Task<IpcResponse> HandleAutomationRunsAsync(JsonElement paramsElement, CancellationToken ct)
    {
        // Tolerate optional/absent params: a null element doesn't convert to a struct with the
        // wire options (ReadFalseAsNull), so Deserialize<> would throw a JsonException → client
        // crash on `ipc runs --include-finished` or `--workflow`. Defaults mean "all active".
        var req = paramsElement.ValueKind == JsonValueKind.Object
            ? Deserialize<IpcAutomationRunsParams>(paramsElement)
            : new IpcAutomationRunsParams(null, false);

        var (query, failure) = await AutomationPortAsync<IWorkflowRunQuery>(ct);
        if (query is null) return failure!;

        var workflow = string.IsNullOrWhiteSpace(req.Workflow) ? null : req.Workflow.Trim();
        if (workflow is not null)
        {
            // Exact id → itself; otherwise name match. One → id; several / none → error. A bad
            // name is the command's own words, not an engine error. Pass the resolved Id down so
            // the query filter (same exact-match) sees it.
            var (resolved, refusal) = await ResolveWorkflowAsync(workflow,ct);
            // ResolveWorkflowAsync returns a null id only for several matches, so the fallback
            // message here is reached only if that contract changes.
            if (resolved is null) return Error("not_found", refusal ?? $"No workflow is called “{workflow}”.");
            workflow = resolved;
        }
        var rows = await query.ListAsync(workflow, req.IncludeFinished, ct);
        return Ok(new IpcAutomationRunsResult([.. rows.Select(RowOf)]));
    }

    /// <summary>
    /// Phase is sent as the camel-cased enum name, e.g. a phase named WaitingForInput goes out as
    /// "waitingForInput".
    /// </summary>
    private static IpcAutomationRunRow RowOf(WorkflowRunSummary run) =>
        new(run.RunId, run.WorkflowId, run.WorkflowName, run.Title,
            JsonNamingPolicy.CamelCase.ConvertName(run.Phase.ToString()),
            run.StartedAt, run.UpdatedAt, run.SubjectKey, run.CurrentNodeId,
            run.Waiting?.Label, run.Cycle);

    /// <summary>
    /// A registered TimeProvider is preferred so event times can be driven from outside; the system
    /// clock is used otherwise.
    /// </summary>
    private DateTimeOffset Now() => _services.GetService<TimeProvider>()?.GetUtcNow() ?? TimeProvider.System.GetUtcNow();

    /// <param name="serverInstanceId">The IPC server's identity nonce; echoed in the ping reply.</param>
    /// <param name="displaceable">Whether a new <c>zensavex --new-instance</c> instance may displace this one; echoed in the ping reply.</param>
    public IpcDispatcher(IServiceProvider services, ILogger logger, string? serverInstanceId = null, bool? displaceable = null)
    {
        _services = services;
        _logger = logger;
        _serverInstanceId = serverInstanceId;
        _displaceable = displaceable;
    }

    /// <summary>
    /// Callers with no peer check get a Lazy that always answers true, so credentials.get through
    /// this overload is never refused for trust.
    /// </summary>
    public Task<IpcResponse> DispatchAsync(string requestLine, CancellationToken ct)
        => DispatchAsync(requestLine, new Lazy<bool>(() => true), ct);

    /// <summary>
    /// SIGNATURE security, enforced at the point of RELEASE. The handler will happily answer
    /// anyone who can reach the socket, so whether the caller is trusted is decided by
    /// <paramref name="peerIsTrusted"/> where a secret is about to be released.
    /// </summary>
    public async Task<IpcResponse> DispatchAsync(
        string requestLine,
        Lazy<bool> peerIsTrusted,
        CancellationToken ct)
    {
        IpcRequest? request;
        try
        {
            // Deserialization failures of the request line are caught here, before the method is
            // known, so the message names the request rather than a method.
            request = JsonSerializer.Deserialize<IpcRequest>(requestLine, IpcJsonOptions.Wire);
        }
        catch (JsonException ex)
        {
            return Error("bad_request", $"Malformed IPC request: {ex.Message}");
        }

        // A JSON "null" line deserializes to null and is treated like a missing method.
        if (request is null || string.IsNullOrWhiteSpace(request.Method))
            return Error("bad_request", "Missing 'method' field.");

        try
        {
            switch (request.Method)
            {
                case "ping":
                    return Ok(new IpcPingResult(GetVersion(), _serverInstanceId, _displaceable));
                case "worktree.new":
                    return await HandleWorktreeNewAsync(request.Params, ct);
                case "worktree.rm":
                    return await HandleWorktreeRmAsync(request.Params, ct);
                case "pr.checkout":
                    return await HandlePrCheckoutAsync(request.Params, ct);
                case "agent.event":
                    return HandleAgentEvent(request.Params);
                case "statusline.update":
                    return HandleStatuslineUpdate(request.Params);
                case "terminal.open":
                    return HandleTerminalOpen(request.Params);
                case "worktree.focus":
                    return HandleWorktreeFocus(request.Params);
                case "inbox.focus":
                    return HandleInboxFocus(request.Params);
                case "app.activate":
                    return HandleAppActivate();
                case "credentials.get":
                    return await HandleCredentialsGetAsync(request.Params, peerIsTrusted, ct);
                case "run.verb":
                    return await HandleRunVerbAsync(request.Params, ct);
                case "run.status":
                    return await HandleRunStatusAsync(request.Params, ct);
                case "automation.event":
                    return await HandleAutomationEventAsync(request.Params, ct);
                case "automation.run":
                    return await HandleAutomationRunAsync(request.Params, ct);
                case "automation.runs":
                    return await HandleAutomationRunsAsync(request.Params, ct);
                default:
                    return Error("unknown_method", $"Unknown method '{request.Method}'.");
            }
        }
        catch (JsonException ex)
        {
            // Deserialize throws JsonException for null params too, so a missing params object is
            // a bad_request naming the method.
            return Error("bad_request", $"Invalid params for '{request.Method}': {ex.Message}");
        }
        catch (KeyNotFoundException ex)
        {
            return Error("not_found", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return Error("failed", ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Error("cancelled", "Server is shutting down.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "IPC method '{Method}' threw an unexpected exception", request.Method);
            return Error("failed", ex.Message);
        }
    }

    private async Task<IpcResponse> HandleWorktreeNewAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var createReq = Deserialize<CreateWorktreeRequest>(paramsElement);
        var worktreeService = _services.GetRequiredService<IWorktreeService>();
        var created = await worktreeService.CreateWorktreeAsync(createReq, ct);
        return Ok(created);
    }

    private async Task<IpcResponse> HandleWorktreeRmAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var rmParams = Deserialize<IpcWorktreeRmParams>(paramsElement);
        var worktreeService = _services.GetRequiredService<IWorktreeService>();
        // The dirty gate runs per-caller in the CLI (so an agent inside the target aborts before the
        // app CD's it out); the app itself never forces the removal.
        var deleteResult = await worktreeService.DeleteWorktreeAsync(
            rmParams.WorktreeId, rmParams.DeleteLocalBranch, /* force */ false, ct);
        return Ok(new IpcWorktreeRmResult(true, deleteResult.FolderRemoved, deleteResult.Detail));
    }

    private async Task<IpcResponse> HandlePrCheckoutAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var checkoutParams = Deserialize<IpcPrCheckoutParams>(paramsElement);
        var prService = _services.GetRequiredService<IPrService>();
        var result = await prService.CheckoutPrAsync(checkoutParams.PullRequestId, ct);
        return Ok(result);
    }

    private IpcResponse HandleAgentEvent(JsonElement paramsElement)
    {
        var eventParams = Deserialize<IpcAgentEventParams>(paramsElement);

        LogAgentEventReceipt(eventParams);

        // A conversation nested inside another session never takes one of the app’s slots.
        if (eventParams.NestedInSessionId is { Length: > 0 }) return Ok(new IpcAgentEventResult(false));
        // And a run’s step never takes one here either: what it does reaches the app through its
        // token.
        if (eventParams.RunId is { Length: > 0 }) return Ok(new IpcAgentEventResult(false));

        var notifier = _services.GetRequiredService<IAgentStatusNotifier>();
        notifier.Notify(new AgentStatusEvent(
            eventParams.Kind, eventParams.Cwd, eventParams.Message,
            eventParams.SessionId, eventParams.TranscriptPath, eventParams.EffortLevel,
            eventParams.AgentId, eventParams.AgentType, eventParams.BackgroundAgentCount,
            eventParams.AgentKind, eventParams.TabId, eventParams.NotificationType,
            eventParams.BackgroundTaskCount, eventParams.Error, eventParams.ErrorMessage,
            eventParams.Interrupted, eventParams.BackgroundShellCount));
        return Ok(new IpcAgentEventResult(true));
    }

    /// <summary>
    /// Logs the receipt of an <c>agent.event</c>, suppressing one that is exactly the event
    /// logged just before it.
    /// </summary>
    private void LogAgentEventReceipt(IpcAgentEventParams req)
    {
        var key = (req.Kind, req.Cwd, req.SessionId, req.AgentId, req.NotificationType,
            req.Error, req.Interrupted);
        // The dedupe key is static, so suppression spans every dispatcher instance, and the lock
        // keeps the compare and the store together across concurrent requests; the log call itself
        // stays outside the lock.
        lock (AgentEventLogGate)
        {
            // Only a repeat of the immediately previous key is dropped: A, A, B, A logs A, B, A. A
            // change in any key field, Interrupted included, logs again.
            if (_lastLoggedAgentEvent is { } last && last == key) return;
            _lastLoggedAgentEvent = key;
        }
        // AgentKind missing from the event is logged as "claude"; absent counts and ids show as
        // "-" so the line keeps a fixed shape.
        _logger.LogInformation(
            "agent-event {Kind} agent={AgentKind} session={SessionId} subagent={AgentId} notify={NotificationType} cwd={Cwd} bg={BackgroundAgentCount}+{BackgroundShellCount}/{BackgroundTaskCount} tab={TabId} error={Error} interrupt={Interrupted} nested={NestedInSessionId} run={RunId}/{RunExec}",
            req.Kind, req.AgentKind ?? "claude", req.SessionId ?? "-", req.AgentId ?? "-", req.NotificationType ?? "-",
            req.Cwd, req.BackgroundAgentCount?.ToString() ?? "-", req.BackgroundShellCount?.ToString() ?? "-",
            req.BackgroundTaskCount?.ToString() ?? "-", req.TabId ?? "-", req.Error ?? "-",
            req.Interrupted == true ? "1" : "-", req.NestedInSessionId ?? "-", req.RunId ?? "-",
            req.RunExec ?? "-");
    }

    private IpcResponse HandleStatuslineUpdate(JsonElement paramsElement)
    {
        var p = Deserialize<IpcStatuslineParams>(paramsElement);
        var notifier = _services.GetRequiredService<IAgentUsageNotifier>();
        notifier.Notify(new AgentUsageUpdate(
            p.Cwd, p.SessionId, p.TranscriptPath, p.ModelId, p.ModelDisplayName,
            p.ContextTotalInputTokens, p.ContextWindowSize, p.ContextUsedPct, p.Exceeds200k,
            p.EffortLevel, p.CostUsd, p.Version,
            p.FiveHourUsedPct, p.FiveHourResetsAt, p.SevenDayUsedPct, p.SevenDayResetsAt,
            p.TabId));
        return Ok(new IpcStatuslineResult(true));
    }

    private IpcResponse HandleTerminalOpen(JsonElement paramsElement)
    {
        var p = Deserialize<IpcTerminalOpenParams>(paramsElement);
        // SessionId is optional: absent = fresh session, present = resume it.
        _services.GetRequiredService<ISessionOpenNotifier>()
            .Notify(new SessionOpenRequest(p.Cwd, p.SessionId));
        return Ok(new IpcTerminalOpenResult(true));
    }

    private IpcResponse HandleWorktreeFocus(JsonElement paramsElement)
    {
        var p = Deserialize<IpcWorktreeFocusParams>(paramsElement);
        _services.GetRequiredService<IWorktreeFocusNotifier>().Notify(p.WorktreePath);
        return Ok(new IpcWorktreeFocusResult(true));
    }

    private IpcResponse HandleInboxFocus(JsonElement paramsElement)
    {
        var p = Deserialize<IpcInboxFocusParams>(paramsElement);
        // An unrecognized tab token is refused before any notifier is resolved, so no focus
        // request is raised for it.
        if (!NotificationActivation.TryParseInboxTabToken(p.Tab, out var section))
            return Error("bad_request", $"Unknown inbox tab '{p.Tab}'.");
        _services.GetRequiredService<IInboxFocusNotifier>()
            .Notify(new InboxFocusRequest(section, p.EntityId));
        return Ok(new IpcInboxFocusResult(true));
    }

    private IpcResponse HandleAppActivate()
    {
        _services.GetRequiredService<IAppActivationNotifier>().Notify();
        return Ok(new IpcAppActivateResult(true));
    }

    private async Task<IpcResponse> HandleCredentialsGetAsync(
        JsonElement paramsElement, Lazy<bool> peerIsTrusted, CancellationToken ct)
    {
        var p = Deserialize<IpcCredentialsGetParams>(paramsElement);
        if (string.IsNullOrEmpty(p.Key))
            return Error("bad_request", "Missing credential key.");

        // SIGNATURE BEFORE CONTENTS: the caller is asked who it is first and the vault only
        // releases the value when the answer is “Zensavex’s own code”. Anyone else gets NOTHING.
        if (!peerIsTrusted.Value)
        {
            _logger.LogWarning(
                "Refused credentials.get for '{Key}': the caller's code signature does not match Zensavex.",
                p.Key);
            return Error("forbidden", "Caller is not a trusted Zensavex binary.");
        }

        var relay = _services.GetRequiredService<ICliCredentialRelay>();
        var value = await relay.ReadAsync(p.Key, ct);
        // Found is derived from the relay's answer: a key the relay doesn't hold is a successful
        // reply with found=false, not an error code.
        return Ok(new IpcCredentialsGetResult(value is not null, value));
    }

    private static T Deserialize<T>(JsonElement element)
    {
        var result = JsonSerializer.Deserialize<T>(element, IpcJsonOptions.Wire);
        if (result is null)
            throw new JsonException($"Missing or null params for '{typeof(T).Name}'.");
        return result;
    }

    private static IpcResponse Ok(object payload)
    {
        var element = JsonSerializer.SerializeToElement(payload, IpcJsonOptions.Wire);
        return new IpcResponse(true, element, null);
    }

    private static IpcResponse Error(string code, string message) =>
        new(false, null, new IpcError(code, message));

    private static string GetVersion() =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString() ?? "0.0.0";
}
