/*
 * Turns one JSON request line into an IpcResponse. DispatchAsync parses the envelope and switches
 * on the method string, and each handler deserializes its own params from the request's
 * JsonElement, resolves its service from the provider and wraps the outcome with Ok or Error.
 * Handlers fail either by returning Error directly or by throwing; DispatchAsync maps each
 * exception type to an error code and logs only the unexpected ones. The run and event handlers
 * get their services through AutomationPort, which answers failed when a service is missing, while
 * the other handlers use GetRequiredService. The agent-event log deduplication state is static, so
 * every dispatcher instance in the process shares it.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Ipc;

/// <summary>
/// Routes a parsed IPC request to the matching service call and returns a normalized response.
/// </summary>
internal sealed partial class IpcDispatcher
{
    /// <summary>
    /// Handlers resolve services from this provider on each request; services fetched with
    /// GetService are optional and are skipped or refused when they are absent.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Echoed back only in the ping result, together with _displaceable; both stay null when the
    /// constructor is not given them.
    /// </summary>
    private readonly string? _serverInstanceId;
    private readonly bool? _displaceable;

    /// <summary>
    /// A static lock guarding the static _lastLoggedAgentEvent, so the deduplication applies across
    /// all dispatcher instances and concurrent requests.
    /// </summary>
    private static readonly object AgentEventLogGate = new();
    /// <summary>
    /// The key fields of the agent.event logged last, compared field by field in
    /// LogAgentEventReceipt; null until the first event is logged.
    /// </summary>
    private static (AgentEventKind Kind, string? Cwd, string? SessionId, string? AgentId, string? NotificationType, string? Error, bool? Interrupted, bool? PermissionRequest, string? StartSource)? _lastLoggedAgentEvent;

    /// <summary>
    /// Applies a run verb from an agent working on a run step; the gateway
    /// refuses a caller whose token is not the step's.
    /// </summary>
    private async Task<IpcResponse> HandleRunVerbAsync(
        JsonElement paramsElement, CancellationToken ct)
    {
        // Null params make Deserialize throw a JsonException, which DispatchAsync turns into
        // bad_request.
        var req = Deserialize<IpcRunVerbParams>(paramsElement);
        // The op must be one of IpcRunVerbOps.All and must match it exactly, case-sensitively; a
        // null or blank op is refused and echoed as given.
        if (string.IsNullOrWhiteSpace(req.Op) || !IpcRunVerbOps.All.Contains(req.Op, StringComparer.Ordinal))
            return Error("bad_request", $"Unknown run verb '{req.Op}'.");
        if (req.Cwd is null)
            return Error("bad_request", "A run verb needs its working directory.");
        // The limit counts UTF-8 bytes, not characters: 1024 * 1024 is 1,048,576 bytes, so 600,000
        // two-byte characters (1,200,000 bytes) are refused. The check comes before the gateway
        // lookup, so an oversize result is refused even when automation is unavailable.
        if (req.OutputJson is { } outputJson &&
            System.Text.Encoding.UTF8.GetByteCount(outputJson) > 1024 * 1024)
            return Error("bad_request", "The result is larger than 1 MiB.");

        var (gateway, refusal) = AutomationPort<IRunAgentGateway>();
        if (gateway is null) return refusal!;

        var result = await gateway.ApplyAsync(RunVerb.FromIpc(req), ct);
        // A forbidden result is logged as a warning, with "-" for a missing run or execution id,
        // and is answered with the gateway's error text or a default.
        if (result.Forbidden)
        {
            _logger.LogWarning(
                "Refused run verb {Op} for run {RunId} execution {Exec}: the token is not the execution's",
                req.Op, req.RunId ?? "-", req.Exec ?? "-");
            return Error("forbidden", result.Error ?? "The token is not this step's.");
        }
        return Ok(result.ToIpc());
    }

    /// <summary>
    /// Reports the run step the calling agent works on, if there is one.
    /// </summary>
    private async Task<IpcResponse> HandleRunStatusAsync(
        JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcRunStatusParams>(paramsElement);
        // Uses the same check and message as HandleRunVerbAsync.
        if (req.Cwd is null)
            return Error("bad_request", "A run verb needs its working directory.");
        var (gateway, refusal) = AutomationPort<IRunAgentGateway>();
        if (gateway is null) return refusal!;
        var status = await gateway.StatusAsync(RunVerbOrigin.FromIpc(req), ct);
        // A null status means no step matched this caller, and the answer is not_found rather than
        // an empty success.
        return status is null
            ? Error("not_found", "No step of a Zensavex run matches this agent.")
            : Ok(status.ToIpc());
    }

    /// <summary>
    /// Raises one event from the CLI. A reserved event type is refused here:
    /// only a delivery from the Zensavex server raises it.
    /// </summary>
    private async Task<IpcResponse> HandleAutomationEventAsync(
        JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcAutomationEventParams>(paramsElement);
        if (string.IsNullOrWhiteSpace(req.Type))
            return Error("bad_request", "An event needs a type.");
        // The reserved-type check runs before the size check and before the ingress lookup, so a
        // reserved type is refused even without automation services.
        if (Zensavex.Application.Services.Automation.Runs.ExternalTriggers.IsReserved(req.Type))
            return Error("bad_request", "The event zensavex.webhook is reserved: only a delivery from the Zensavex server raises it.");
        // The same 1,048,576-byte UTF-8 limit as a run verb's result.
        if (req.PayloadJson is { } payload &&
            Encoding.UTF8.GetByteCount(payload) > 1024 * 1024)
            return Error("bad_request", "The payload is larger than 1 MiB.");
        var (ingress, refusal) = AutomationPort<IAutomationIngress>();
        if (ingress is null) return refusal!;

        // Only the event's construction sits inside the try, so a JsonException or
        // ArgumentException thrown by PublishAsync reaches DispatchAsync's handlers instead of
        // being reported as a payload fault.
        AutomationEvent proposed;
        IngressResult result;
        try
        {
            // The timestamp comes from Now(), which uses a registered TimeProvider or else the
            // system clock, and the event is tagged with the source "cli".
            proposed = AutomationEvents.FromIpc(req, Now(), source: "cli");
        }
        catch (JsonException)
        {
            return Error("bad_request", "The payload is not valid JSON.");
        }
        catch (ArgumentException ex)
        {
            return Error("bad_request", ex.Message);
        }

        result = await ingress.PublishAsync(proposed, ct);
        // A duplicate event still gets an ok response; the Accepted and Duplicate flags tell the
        // caller what happened.
        return Ok(new IpcAutomationEventResult(result.Accepted, result.Duplicate, result.RunId));
    }

    /// <summary>
    /// The instance id and the displaceable flag are optional and are used only by ping.
    /// </summary>
    public IpcDispatcher(
        IServiceProvider services,
        Microsoft.Extensions.Logging.ILogger logger,
        string? serverInstanceId = null,
        bool? displaceable = null)
    {
        _services = services;
        _logger = logger;
        _serverInstanceId = serverInstanceId;
        _displaceable = displaceable;
    }

    /// <summary>
    /// Logs the arrival of an <c>agent.event</c>. An event whose fields repeat those of the one
    /// logged last is skipped, so a burst of identical events logs once.
    /// </summary>
    private void LogAgentEventReceipt(IpcAgentEventParams req)
    {
        // Only these nine fields form the key. Fields such as the background counts, tab id, run
        // id and message are left out, so two consecutive events that differ only in, say,
        // BackgroundTaskCount (1, then 2) log once.
        var key = (
            req.Kind,
            req.Cwd,
            req.SessionId,
            req.AgentId,
            req.NotificationType,
            req.Error,
            req.Interrupted,
            req.PermissionRequest,
            req.StartSource);

        // The lock makes the compare and the store one atomic step across concurrent requests; the
        // log call itself runs outside the lock.
        lock (AgentEventLogGate)
        {
            // The event is compared with the single last one only: the sequence A, A logs once,
            // but A, B, A logs all three.
            if (_lastLoggedAgentEvent is { } last &&
                last.Kind == key.Kind &&
                last.Cwd == key.Cwd &&
                last.SessionId == key.SessionId &&
                last.AgentId == key.AgentId &&
                last.NotificationType == key.NotificationType &&
                last.Error == key.Error &&
                last.Interrupted == key.Interrupted &&
                last.PermissionRequest == key.PermissionRequest &&
                last.StartSource == key.StartSource)
            {
                return;
            }

            // The key is stored before logging, so a concurrent identical event arriving now is
            // already skipped.
            _lastLoggedAgentEvent = key;
        }

        // Null values print as "-", a missing agent kind prints as "claude", and the two flags
        // print "1" only when true; bg reads agents+shells+teammates/tasks.
        _logger.LogInformation(
            "agent-event {Kind} agent={AgentKind} session={SessionId} subagent={AgentId} notify={NotificationType} cwd={Cwd} bg={BackgroundAgentCount}+{BackgroundShellCount}+{BackgroundTeammateCount}/{BackgroundTaskCount} tab={TabId} error={Error} interrupt={Interrupted} nested={NestedInSessionId} run={RunId}/{RunExec} perm={PermissionRequest} source={StartSource}",
            req.Kind, req.AgentKind ?? "claude", req.SessionId ?? "-", req.AgentId ?? "-", req.NotificationType ?? "-", req.Cwd,
            req.BackgroundAgentCount?.ToString() ?? "-",
            req.BackgroundShellCount?.ToString() ?? "-",
            req.BackgroundTeammateCount?.ToString() ?? "-",
            req.BackgroundTaskCount?.ToString() ?? "-",
            req.TabId ?? "-", req.Error ?? "-", req.Interrupted == true ? "1" : "-",
            req.NestedInSessionId ?? "-",
            req.RunId ?? "-", req.RunExec ?? "-",
            req.PermissionRequest == true ? "1" : "-",
            req.StartSource ?? "-");
    }

    /// <summary>
    /// Handles a single IPC request line and returns the response object (pre-serialization).
    /// </summary>
    public Task<IpcResponse> DispatchAsync(
        string requestLine, CancellationToken ct) =>
        DispatchAsync(
            requestLine,
            new Lazy<bool>(() => false),
            ct);

    /// <summary>
    /// Handles a single IPC request line. The peer-trust probe is lazy
    /// because reading the caller's executable path on every request would be
    /// wasted work: only <see cref="HandleCredentialsGetAsync"/> needs it.
    /// </summary>
    public async Task<IpcResponse> DispatchAsync(
        string requestLine, Lazy<bool> peerIsTrusted, CancellationToken ct)
    {
        // Declared outside the try so the parsed request stays in scope for the dispatch below.
        IpcRequest? request;
        try
        {
            // A parse failure is answered with the parser's own message and no method name, since
            // no request exists yet.
            request = JsonSerializer.Deserialize<IpcRequest>(requestLine, IpcJsonOptions.Wire);
        }
        catch (JsonException ex)
        {
            return Error("bad_request", $"Malformed IPC request: {ex.Message}");
        }

        // A line holding the JSON literal null deserializes to a null request and gets the same
        // answer as a missing method.
        if (request is null || string.IsNullOrWhiteSpace(request.Method))
            return Error("bad_request", "Missing 'method' field.");

        try
        {
            // Method names match exactly and case-sensitively; Ok and Error run inside this try,
            // so a serialization failure in Ok is caught as well.
            return request.Method switch
            {
                "ping"            => Ok(new IpcPingResult(GetVersion(), _serverInstanceId, _displaceable)),
                "worktree.new"    => await HandleWorktreeNewAsync(request.Params, ct),
                "worktree.rm"     => await HandleWorktreeRmAsync(request.Params, ct),
                "pr.checkout"     => await HandlePrCheckoutAsync(request.Params, ct),
                "agent.event"     => HandleAgentEvent(request.Params),
                "statusline.update" => HandleStatuslineUpdate(request.Params),
                "terminal.open"   => HandleTerminalOpen(request.Params),
                "worktree.focus"  => HandleWorktreeFocus(request.Params),
                "inbox.focus"     => HandleInboxFocus(request.Params),
                "app.activate"    => HandleAppActivate(),
                "credentials.get" => await HandleCredentialsGetAsync(request.Params, peerIsTrusted, ct),
                "run.verb"        => await HandleRunVerbAsync(request.Params, ct),
                "run.status"      => await HandleRunStatusAsync(request.Params, ct),
                "automation.event" => await HandleAutomationEventAsync(request.Params, ct),
                "automation.run"   => await HandleAutomationRunAsync(request.Params, ct),
                "automation.runs"  => await HandleAutomationRunsAsync(request.Params, ct),
                _                 => Error("unknown_method", $"Unknown method '{request.Method}'."),
            };
        }
        catch (JsonException ex)
        {
            // Catches both Deserialize's null-params exception and binding failures inside any
            // handler.
            return Error("bad_request", $"Invalid params for '{request.Method}': {ex.Message}");
        }
        catch (KeyNotFoundException ex)
        {
            return Error("not_found", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // GetRequiredService throws InvalidOperationException for an unregistered service, so
            // a missing required service is answered as failed here.
            return Error("failed", ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Applies only when this call's token was cancelled; any other cancellation falls
            // through to the general catch and is logged.
            return Error("cancelled", "Server is shutting down.");
        }
        catch (Exception ex)
        {
            // Only exceptions not matched above are logged; the caller still receives the
            // exception's message.
            _logger.LogError(ex, "IPC method '{Method}' threw an unexpected exception", request.Method);
            return Error("failed", ex.Message);
        }
    }

    private async Task<IpcResponse> HandleWorktreeNewAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<CreateWorktreeRequest>(paramsElement);
        var result = await _services.GetRequiredService<IWorktreeService>()
            .CreateWorktreeAsync(req, ct);
        // The change notifier is optional and is notified only after the create succeeds, because
        // a throwing create skips this line.
        _services.GetService<IRepositoryListChangeNotifier>()?.NotifyChanged();
        return Ok(result);
    }

    private async Task<IpcResponse> HandleWorktreeRmAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcWorktreeRmParams>(paramsElement);
        var result = await _services.GetRequiredService<IWorktreeService>()
            .DeleteWorktreeAsync(req.WorktreeId, req.DeleteLocalBranch, false, ct);
        _services.GetService<IRepositoryListChangeNotifier>()?.NotifyChanged();
        // Removed is always true because a failed delete throws before this line is reached.
        return Ok(new IpcWorktreeRmResult(Removed: true, result.FolderRemoved, result.Detail));
    }

    private async Task<IpcResponse> HandlePrCheckoutAsync(JsonElement paramsElement, CancellationToken ct)
    {
        var req = Deserialize<IpcPrCheckoutParams>(paramsElement);
        var result = await _services.GetRequiredService<IPrService>()
            .CheckoutPrAsync(req.PullRequestId, ct);
        _services.GetService<IRepositoryListChangeNotifier>()?.NotifyChanged();
        return Ok(result);
    }

    private IpcResponse HandleAgentEvent(JsonElement paramsElement)
    {
        var req = Deserialize<IpcAgentEventParams>(paramsElement);
        // Every event is logged before routing, so nested and run-tagged events appear in the log
        // too.
        LogAgentEventReceipt(req);
        // An event tagged with another agent's session id is a *nested* agent's (one it spawned): route it to the
        // enclosing agent's subagent roster, not to its own status.
        if (req.NestedInSessionId is { Length: > 0 } parentSession)
        {
            // A nested event answers Matched false; this check comes first, so an event carrying
            // both a parent session id and a run id goes to the roster.
            RecordNestedAgent(parentSession, ToStatusEvent(req));
            return Ok(new IpcAgentEventResult(Matched: false));
        }
        // An event tagged with a run id is not forwarded to the status notifier.
        if (req.RunId is { Length: > 0 })
            return Ok(new IpcAgentEventResult(Matched: false));

        // Only events with neither a parent session id nor a run id reach the notifier and answer
        // Matched true.
        _services.GetRequiredService<IAgentStatusNotifier>()
            .Notify(ToStatusEvent(req));
        return Ok(new IpcAgentEventResult(Matched: true));
    }

    /// <summary>
    /// Records a nested agent's event into the enclosing agent's subagent roster. Best-effort: nothing happens when
    /// the store isn't registered, and a failure here must not error the parent's hook.
    /// </summary>
    private void RecordNestedAgent(string parentSessionId, AgentStatusEvent e)
    {
        try { _services.GetService<IAgentUsageStore>()?.RecordNested(parentSessionId, e); }
        catch (Exception ex)
        {
            // Best-effort: never let a nested-event bookkeeping failure error the parent's hook.
            _logger.LogDebug(ex, "Recording a nested agent's event failed");
        }
    }

    /// <summary>
    /// The same mapping feeds both the nested-agent roster and the status notifier.
    /// </summary>
    private static AgentStatusEvent ToStatusEvent(IpcAgentEventParams req) =>
        new(req.Kind, req.Cwd, req.Message, req.SessionId, req.TranscriptPath, req.EffortLevel,
            req.AgentId, req.AgentType, req.BackgroundAgentCount, req.AgentKind,
            req.TabId, req.NotificationType, req.BackgroundTaskCount,
            req.Error, req.ErrorMessage, req.Interrupted, req.BackgroundShellCount,
            req.PermissionRequest, req.BackgroundTeammateCount, req.StartSource);

    private IpcResponse HandleStatuslineUpdate(JsonElement paramsElement)
    {
        var req = Deserialize<IpcStatuslineParams>(paramsElement);
        // The values are passed through unvalidated, and the answer is always Applied true once
        // the notifier accepts them.
        _services.GetRequiredService<IAgentUsageNotifier>().Notify(new AgentUsageUpdate(
            req.Cwd, req.SessionId, req.TranscriptPath,
            req.ModelId, req.ModelDisplayName,
            req.ContextTotalInputTokens, req.ContextWindowSize,
            req.ContextUsedPct, req.Exceeds200k,
            req.EffortLevel, req.CostUsd, req.Version,
            req.FiveHourUsedPct, req.FiveHourResetsAt,
            req.SevenDayUsedPct, req.SevenDayResetsAt, req.TabId));
        return Ok(new IpcStatuslineResult(Applied: true));
    }

    private IpcResponse HandleTerminalOpen(JsonElement paramsElement)
    {
        var req = Deserialize<IpcTerminalOpenParams>(paramsElement);
        _services.GetRequiredService<ISessionOpenNotifier>().Notify(
            new SessionOpenRequest(req.Cwd, req.SessionId));
        // The app selects the tab and reports failure itself (a bad path isn't the caller's).
        return Ok(new IpcTerminalOpenResult(Focused: true));
    }

    private IpcResponse HandleWorktreeFocus(JsonElement paramsElement)
    {
        var req = Deserialize<IpcWorktreeFocusParams>(paramsElement);
        _services.GetRequiredService<IWorktreeFocusNotifier>().Notify(req.WorktreePath);
        return Ok(new IpcWorktreeFocusResult(Focused: true));
    }

    private IpcResponse HandleInboxFocus(JsonElement paramsElement)
    {
        var req = Deserialize<IpcInboxFocusParams>(paramsElement);
        // An unknown tab token is refused before the notifier is resolved.
        if (!NotificationActivation.TryParseInboxTabToken(req.Tab, out var tab))
            return Error("bad_request", $"Unknown inbox tab '{req.Tab}'.");
        _services.GetRequiredService<IInboxFocusNotifier>().Notify(
            new InboxFocusRequest(tab, req.EntityId));
        return Ok(new IpcInboxFocusResult(Focused: true));
    }

    private IpcResponse HandleAppActivate()
    {
        _services.GetRequiredService<IAppActivationNotifier>().Notify();
        return Ok(new IpcAppActivateResult(Activated: true));
    }

    /// <summary>
    /// Reads a credential for the CLI through the credential relay. Only a caller whose code signature matches
    /// Zensavex may read one.
    /// </summary>
    private async Task<IpcResponse> HandleCredentialsGetAsync(
        JsonElement paramsElement, Lazy<bool> peerIsTrusted, CancellationToken ct)
    {
        var req = Deserialize<IpcCredentialsGetParams>(paramsElement);
        if (string.IsNullOrEmpty(req.Key))
            return Error("bad_request", "Missing credential key.");

        // The lazy probe is evaluated only here, after the key check. The one-argument
        // DispatchAsync supplies a probe that yields false, so a credentials.get made through it
        // is always forbidden.
        if (!peerIsTrusted.Value)
        {
            _logger.LogWarning(
                "Refused credentials.get for '{Key}': the caller's code signature does not match Zensavex.",
                req.Key);
            return Error("forbidden", "Caller is not a trusted Zensavex binary.");
        }

        var relay = _services.GetRequiredService<ICliCredentialRelay>();
        string? value;
        try
        {
            // Only LinkedCredentialUnavailableException is answered here; other failures reach
            // DispatchAsync's handlers.
            value = await relay.ReadAsync(req.Key, ct);
        }
        catch (LinkedCredentialUnavailableException ex)
        {
            return Error("failed", ex.Message);
        }
        // A missing credential is a success with Found false and a null secret, not an error.
        return Ok(new IpcCredentialsGetResult(Found: value is not null, Secret: value));
    }

    private static T Deserialize<T>(JsonElement element)
    {
        // A null result becomes a JsonException, so handlers never receive null params and the
        // caller gets bad_request.
        var value = JsonSerializer.Deserialize<T>(element, IpcJsonOptions.Wire);
        return value
            ?? throw new JsonException($"Missing or null params for '{typeof(T).Name}'.");
    }

    private static IpcResponse Ok(object payload)
    {
        // The payload is serialized into a JsonElement with the wire options at this point, so the
        // response carries an already-formed result.
        var element = JsonSerializer.SerializeToElement(payload, IpcJsonOptions.Wire);
        return new IpcResponse(Ok: true, Result: element, Error: null);
    }

    private static IpcResponse Error(string code, string message) =>
        new(Ok: false, Result: null, Error: new IpcError(code, message));

    /// <summary>
    /// A version of "0.0.0" is reported when the assembly's name has no version.
    /// </summary>
    private static string GetVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "0.0.0";
}
