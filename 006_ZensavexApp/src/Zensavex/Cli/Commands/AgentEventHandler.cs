using System.CommandLine;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Domain.Enums;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Implements <c>zensavex agent-event &lt;kind&gt; [--agent claude|codex]</c> — the lifecycle signal a coding
/// agent's session hooks emit, with the hook JSON on stdin (<c>cwd</c>, … ). The handler parses that into one
/// <c>agent.event</c> call on the running app, which is what turns the agent glyph on a run node into a spinner,
/// a green check, or an amber dot. Always exits 0: the agent's session must never wait on, nor be failed by, Zensavex.
/// </summary>
internal static class AgentEventHandler
{
    internal const int MaxErrorMessageLength = 1000;

    /// <summary>Command entry point: drains stdin when it is redirected, then forwards the event.</summary>
    public static Task<int> RunFromConsoleAsync(
        IGuiClient gui, AgentEventKind kind, string? agentKind, bool verbose, CancellationToken ct)
    {
        string? json = null;
        try
        {
            // Only a redirected stdin is read; on an interactive console ReadToEnd would block
            // until the user closes input.
            if (Console.IsInputRedirected)
            {
                using var stdin = Console.OpenStandardInput();
                // A BOM-less UTF-8 decoder with BOM detection on reads plain UTF-8 hook JSON and
                // still honours a leading byte order mark if a caller writes one.
                using var reader = new StreamReader(stdin, new System.Text.UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
                json = reader.ReadToEnd();
            }
        }
        catch
        {
            // No stdin to report on, or the read failed. Degrade to an empty input (no cwd/session/transcript/background
            // count) rather than surface anything to the agent.
        }

        // Environment values are read here, not inside RunAsync, so tests can call RunAsync with
        // explicit tab, session and run values.
        return RunAsync(gui, kind, json, ct, agentKind, verbose, null,
            ReadTabIdFromEnvironment(), ReadEnclosingClaudeSessionFromEnvironment(), ReadRunFromEnvironment());
    }

    /// <summary>Reads the controlled Zensavex env used to mark a direct `zensavex run exec` child.</summary>
    internal static (string? RunId, string? RunExec) ReadRunFromEnvironment()
    {
        return (NullIfBlank(Environment.GetEnvironmentVariable("ZENSAVEX_RUN_ID")), NullIfBlank(Environment.GetEnvironmentVariable("ZENSAVEX_RUN_EXEC")));
    }

    /// <summary>The id of the tab whose terminal this process runs in, from <c>ZENSAVEX_TAB_ID</c>; null when not set.</summary>
    internal static string? ReadTabIdFromEnvironment() => NullIfBlank(Environment.GetEnvironmentVariable("ZENSAVEX_TAB_ID"));

    /// <summary>
    /// The id of the Claude session enclosing this process, from <c>CLAUDE_CODE_SESSION_ID</c>; null when not set.
    /// </summary>
    internal static string? ReadEnclosingClaudeSessionFromEnvironment() => NullIfBlank(Environment.GetEnvironmentVariable("CLAUDE_CODE_SESSION_ID"));

    /// <summary>
    /// The enclosing Claude session a non-Claude agent runs nested in. A Claude hook's own session variable names that
    /// session itself, so <c>--agent claude</c> (or Claude by default) never reports nesting.
    /// </summary>
    internal static string? NestedInSessionFor(string? agentKind, string? enclosingClaudeSessionId)
        => IsClaudeKind(agentKind) ? null : NullIfBlank(enclosingClaudeSessionId);

    /// <summary>
    /// A missing or blank agent kind counts as Claude, matching the "claude" default printed in the
    /// trace.
    /// </summary>
    private static bool IsClaudeKind(string? agentKind) => string.IsNullOrWhiteSpace(agentKind) || string.Equals(agentKind.Trim(), "claude", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The core: invokes <c>agent.event</c> with exactly these fields. Tolerant like <see cref="RunFromConsoleAsync"/>:
    /// an unreachable, erroring, or silent app is logged (verbose) and swallowed, and the command still exits 0.
    /// </summary>
    internal static async Task<int> RunAsync(
        IGuiClient gui, AgentEventKind kind, string? stdinJson, CancellationToken ct,
        string? agentKind = null, bool verbose = false, TextWriter? traceWriter = null,
        string? tabId = null, string? enclosingClaudeSessionId = null, (string? RunId, string? RunExec) run = default)
    {
        try
        {
            var input = ParseHookInput(stdinJson);
            // The enclosing-session variable is inherited by every child process, so a nested
            // Codex run sees its Claude parent's id; a Claude hook sees its own id and must not
            // report nesting.
            var nested = NestedInSessionFor(agentKind, enclosingClaudeSessionId);
            CliOutput.Trace(verbose, "pipe   " + gui.Endpoint, traceWriter);
            // The trace line prints "-" for absent values so that each field stays visible when
            // verbose output is compared.
            CliOutput.Trace(verbose, $"event  {kind} agent={agentKind ?? "claude"} cwd={input.Cwd} session={input.SessionId ?? "-"} tab={tabId ?? "-"} error={input.Error ?? "-"} interrupt={(input.Interrupted == true ? "1" : "-")} nested={nested ?? "-"} run={run.RunId ?? "-"}", traceWriter);
            // Linking to the caller's token keeps command cancellation in force while adding the
            // local timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 500 ms ceiling bounds how long a hook can hold up the agent's session; an app
            // that does not answer in time surfaces as a cancellation, which the catch below
            // swallows.
            cts.CancelAfter(TimeSpan.FromMilliseconds(500));
            var result = await gui.InvokeAsync<IpcAgentEventResult>(
                "agent.event",
                new IpcAgentEventParams(
                    kind, input.Cwd, input.Message, input.SessionId, input.TranscriptPath, input.EffortLevel,
                    input.AgentId, input.AgentType, input.BackgroundAgentCount, NullIfBlank(agentKind?.Trim()), NullIfBlank(tabId),
                    input.NotificationType, input.BackgroundTaskCount, input.Error, input.ErrorMessage, input.Interrupted, input.BackgroundShellCount, nested,
                    RunId: NullIfBlank(run.RunId), RunExec: NullIfBlank(run.RunExec)),
                cts.Token);
            // A null result means the app answered nothing; it is traced separately from an error
            // and still exits 0.
            CliOutput.Trace(verbose, result is null ? "result no-response" : "result ok", traceWriter);
        }
        catch (Exception e) { CliOutput.Trace(verbose, "result error: " + e.Message, traceWriter); }

        // Every path, including a swallowed exception, ends here with 0.
        return 0; // BECAUSE: a receiver is not the sender; any delivery outcome must never bind the notifying agent.
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>The agent error text sent over IPC is capped at 1000 chars with an explicit ellipsis.</summary>
    private static string? Cap(string? value, int max) =>
        value is not null && value.Length > max ? value[..(max - 1)] + "…" : value;

    /// <summary>
    /// Extracts the documented hook input fields (https://code.claude.com/docs/en/hooks, "Common input
    /// fields" and the per-event schemas): <c>cwd</c> (falling back to the inheriting process's working
    /// directory) plus, best-effort, Notification's <c>message</c>, <c>session_id</c>, <c>transcript_path</c>,
    /// <c>effort.level</c>, the Subagent`*` events' <c>agent_id</c>/<c>agent_type</c>, and activity counts from
    /// <c>background_tasks</c>. Any malformation simply drops that value (the caller falls back), never fails.
    /// </summary>
    internal static HookInput ParseHookInput(string? stdinJson)
    {
        // The inherited working directory is the fallback, so Cwd is never null even when stdin is
        // empty, not JSON or lacks cwd.
        var cwd = Directory.GetCurrentDirectory();
        string? message = null, sessionId = null, transcriptPath = null, effort = null, agentId = null, agentType = null,
            notificationType = null, error = null, errorMessage = null, lastAssistantMessage = null;
        int? backgroundTaskCount = null, backgroundAgentCount = null, backgroundShellCount = null;
        bool? interrupted = null;

        if (!string.IsNullOrWhiteSpace(stdinJson))
        {
            try
            {
                // Only JsonException is caught below; a parse failure leaves every field at its
                // fallback.
                using var document = JsonDocument.Parse(stdinJson);
                // A JSON array, string or number at the root is ignored rather than treated as an
                // error.
                if (document.RootElement is { ValueKind: JsonValueKind.Object } root)
                {
                    // A blank cwd does not override the fallback, so an empty string never reaches
                    // the app as a directory.
                    if (root.TryGetProperty("cwd", out var cwdElement) && cwdElement.ValueKind == JsonValueKind.String
                        && NullIfBlank(cwdElement.GetString()) is { } received)
                    {
                        cwd = received;
                    }
                    // Message and session_id keep blank values as they are, unlike the other
                    // string fields, which are normalised to null.
                    if (root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String)
                    {
                        message = messageElement.GetString();
                    }
                    if (root.TryGetProperty("session_id", out var sessionElement) && sessionElement.ValueKind == JsonValueKind.String)
                    {
                        sessionId = sessionElement.GetString();
                    }
                    if (root.TryGetProperty("transcript_path", out var transcriptElement) && transcriptElement.ValueKind == JsonValueKind.String)
                    {
                        transcriptPath = NullIfBlank(transcriptElement.GetString());
                    }
                    if (root.TryGetProperty("effort", out var effortElement) && effortElement.ValueKind == JsonValueKind.Object
                        && effortElement.TryGetProperty("level", out var levelElement) && levelElement.ValueKind == JsonValueKind.String)
                    {
                        effort = NullIfBlank(levelElement.GetString());
                    }
                    if (root.TryGetProperty("agent_id", out var agentIdElement) && agentIdElement.ValueKind == JsonValueKind.String)
                    {
                        agentId = NullIfBlank(agentIdElement.GetString());
                    }
                    if (root.TryGetProperty("agent_type", out var agentTypeElement) && agentTypeElement.ValueKind == JsonValueKind.String)
                    {
                        agentType = NullIfBlank(agentTypeElement.GetString());
                    }
                    if (root.TryGetProperty("notification_type", out var notificationElement) && notificationElement.ValueKind == JsonValueKind.String)
                    {
                        notificationType = NullIfBlank(notificationElement.GetString());
                    }
                    if (root.TryGetProperty("background_tasks", out var tasksElement) && tasksElement.ValueKind == JsonValueKind.Array)
                    {
                        (backgroundAgentCount, backgroundShellCount, backgroundTaskCount) = CountBackgroundTasks(tasksElement);
                    }
                    if (root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.String)
                    {
                        error = NullIfBlank(errorElement.GetString());
                    }
                    if (root.TryGetProperty("error_details", out var errorDetailsElement) && errorDetailsElement.ValueKind == JsonValueKind.String)
                    {
                        errorMessage = NullIfBlank(errorDetailsElement.GetString());
                    }
                    if (root.TryGetProperty("last_assistant_message", out var lastAssistantElement) && lastAssistantElement.ValueKind == JsonValueKind.String)
                    {
                        lastAssistantMessage = NullIfBlank(lastAssistantElement.GetString());
                    }
                    // && binds tighter than ||, so this is true either for a hook_event_name of
                    // "Interrupt" or for a literal true interrupted flag; false or a non-boolean
                    // value leaves interrupted null rather than false.
                    if (root.TryGetProperty("hook_event_name", out var hookNameElement) && hookNameElement.ValueKind == JsonValueKind.String
                        && hookNameElement.GetString() == "Interrupt"
                        || root.TryGetProperty("interrupted", out var interruptedElement) && interruptedElement.ValueKind == JsonValueKind.True)
                    {
                        interrupted = true;
                    }
                }
            }
            catch (JsonException)
            {
                // Not JSON at all: every field falls back, and the command proceeds.
            }
        }

        // Only when an error is reported: the last assistant message first, otherwise structured `error_details`;
        // cap at 1000 with an explicit ellipsis.
        string? capped = error is not null ? Cap(NullIfBlank((lastAssistantMessage ?? errorMessage)?.Trim()), MaxErrorMessageLength) : null;

        return new HookInput(
            cwd, message, sessionId, transcriptPath, effort, agentId, agentType, backgroundAgentCount,
            notificationType, backgroundTaskCount, error, capped, interrupted, backgroundShellCount);
    }

    /// <summary>
    /// Caller-supplied activity breakdown from common-input <c>background_tasks</c>: <c>subagent</c> + <c>workflow</c> status
    /// active for agents, <c>shell</c> active for shells, and the total by <c>status</c> running or pending. Active
    /// entries with an unknown <c>type</c> still count toward the total but leave agent/shell at zero.
    /// </summary>
    private static (int AgentCount, int ShellCount, int TotalCount) CountBackgroundTasks(JsonElement tasks)
    {
        var agentCount = 0;
        var shellCount = 0;
        var totalCount = 0;
        foreach (var task in tasks.EnumerateArray())
        {
            // Entries that are not objects or have no string status are skipped entirely and count
            // toward nothing.
            if (task.ValueKind != JsonValueKind.Object || !task.TryGetProperty("status", out var statusElement) || statusElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var status = statusElement.GetString();
            // Only running and pending count as active; completed, failed or unknown statuses are
            // left out of every count.
            if (status is not ("running" or "pending"))
            {
                continue;
            }
            // The total is counted before the type check, so for running shell, running subagent
            // and running entry with no type the result is one agent, one shell and three total.
            totalCount++;
            if (!task.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            switch (typeElement.GetString())
            {
                // Subagents and workflows both count as agents.
                case "subagent" or "workflow": agentCount++; break;
                case "shell": shellCount++; break;
            }
        }
        return (agentCount, shellCount, totalCount);
    }

    /// <summary>
    /// The parsed subset of the agent's hook JSON payload this command forwards. Every field but the working
    /// directory is nullable, and every forwarded one maps to an optional <see cref="IpcAgentEventParams"/> field.
    /// </summary>
    internal readonly record struct HookInput(
        string Cwd, string? Message, string? SessionId, string? TranscriptPath, string? EffortLevel,
        string? AgentId, string? AgentType, int? BackgroundAgentCount,
        string? NotificationType = null, int? BackgroundTaskCount = null,
        string? Error = null, string? ErrorMessage = null, bool? Interrupted = null,
        int? BackgroundShellCount = null);
}
