using System.Collections.Generic;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// A typed event decoded from the provider's agent stream-json output (NDJSON). This is the bridge
/// between the harness (which runs the agent and produces these) and the run UI (which consumes
/// them) — the harness never publishes chat-log lines; the UI only ever sees these, never raw stream
/// text. The harness decodes agent-specific wire JSON into these fields.
/// </summary>
/// <remarks>
/// Streaming contract. A tool call is associated with the tool result that answers it via
/// <see cref="ToolStarted.CallId"/> ↔ <see cref="ToolFinished.CallId"/>, and the turn-level result
/// closes the exchange with <see cref="TurnEnded"/>. <see cref="SessionStarted.SessionId"/> links
/// events back to the underlying provider session even though one harness process may run several turns.
/// </remarks>
public abstract record AgentStreamEvent
{
    /// <summary>The agent session began — model + the permission mode the turn runs under.</summary>
    public sealed record SessionStarted(string SessionId, string Model, string PermissionMode) : AgentStreamEvent;

    /// <summary>Assistant prose. <paramref name="ParentToolUseId"/> attributes a sub-agent step to its parent call.</summary>
    public sealed record AssistantText(string Text, string ParentToolUseId = null) : AgentStreamEvent;

    /// <summary>Internal reasoning text (rendered as thinking, distinct from assistant prose).</summary>
    public sealed record Thinking(string Text) : AgentStreamEvent;

    /// <summary>
    /// A tool call observed on the stream, with the provider's tool-use id, tool name, a short
    /// per-tool serialization of its input, command, or file (empty when the tool carries none).
    /// </summary>
    public sealed record ToolStarted(
        string CallId,
        string Tool,
        string InputSummary,
        string Command,
        string ParentToolUseId = null)
        : AgentStreamEvent;

    /// <summary>
    /// A tool result observed on the stream. <paramref name="IsError"/> distinguishes a tool-level
    /// failure (the action ran and failed) from a tool result the provider deemed OK and from a
    /// permission denial (which surfaces via <see cref="ToolDenied"/>); <paramref name="Output"/>
    /// carries a bounded preview of the output; <paramref name="ExitCode"/> carries the process exit
    /// code, if any.
    /// </summary>
    public sealed record ToolFinished(string CallId, bool IsError, string Output, int? ExitCode)
        : AgentStreamEvent;

    /// <summary>The agent's permission layer refused a tool call (permission_denials).</summary>
    public sealed record ToolDenied(string CallId, string Tool, string Message) : AgentStreamEvent;

    /// <summary>
    /// The provider turn's terminal result event. <paramref name="IsError"/> distinguishes a
    /// successful turn from one that terminated in error (non-zero exit, permission denials,
    /// missing result); <paramref name="FinalText"/> is the comprehensive final-answer text,
    /// distinct from the incremental assistant prose preserved by <see cref="AssistantText"/>;
    /// <paramref name="StructuredOutputJson"/> is the provider's schema-validated
    /// structured_output serialized verbatim (a JSON value) when the turn produced one, or null
    /// when it did not, in which case the runner parses the routing answer out of FinalText;
    /// <paramref name="Denials"/> records per-call denials as provider-supplied data, and
    /// <paramref name="Error"/> is the underlying error message when IsError is true.
    /// <paramref name="CostUsd"/> defaults to null when the turn reports no cost.
    /// </summary>
    public sealed record TurnEnded(
        bool IsError,
        string FinalText,
        string StructuredOutputJson,
        IReadOnlyList<PermissionDenial> Denials,
        string Error,
        string SessionId,
        string Subtype,
        decimal? CostUsd = null)
        : AgentStreamEvent;

    /// <summary>
    /// Operator-facing notes from the harness that do not correspond to provider stream events
    /// (e.g. result fallbacks).
    /// </summary>
    public sealed record Note(string Text) : AgentStreamEvent;

    /// <summary>
    /// A terminal error message the harness raised while operating the agent (e.g. a provider
    /// non-zero exit) rather than one decoded off the stream.
    /// </summary>
    public sealed record ErrorReported(string Message) : AgentStreamEvent;
}
