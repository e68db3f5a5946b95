using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// What a run started from outside (a Zensavex server delivery or its test) may do, next to a local
/// run: no shell or web tools for its agents, no local elements, no full access unless its binding
/// holds it, and its conversation stays in Zensavex (the reply goes back through the callback).
/// A local run is never narrowed here.
/// </summary>
public static class ExternalRunPolicy
{
    /// <summary>The Claude tools an external run's agent never gets.</summary>
    public static readonly ImmutableArray<string> DeniedClaudeTools = ["Bash", "WebFetch", "WebSearch"];

    /// <summary>Wraps text that came with an external trigger, so a prompt shows it as data.</summary>
    private const string UntrustedOpen = "<untrusted>";
    private const string UntrustedClose = "</untrusted>";

    /// <summary>Whether the run came from outside.</summary>
    public static bool IsExternal(AutomationRun run) => run.External is not null;

    /// <summary>Whether the run is a live server delivery (not a test), whose effects the server authorizes.</summary>
    public static bool IsDelivery(AutomationRun run) => run.External is { Test: false, DeliveryId: not null };

    /// <summary>The run's own branch for a pinned push.</summary>
    public static string BranchOf(AutomationRun run) => "zensavex/" + run.Id;

    /// <summary>The agent request as the run's origin allows it.</summary>
    public static AgentStepRequest Apply(AgentStepRequest request, AutomationRun run) =>
        IsExternal(run) ? request with { External = true } : request;

    /// <summary>Why an external run may not run this action, or null when it may.</summary>
    public static string? RefuseAction(AutomationRun run, string? uses)
    {
        if (!IsExternal(run))
        {
            return null;
        }

        return uses is not null && uses.StartsWith("local.", StringComparison.Ordinal)
            ? $"A run started from outside does not run local elements (“{uses}”)."
            : null;
    }

    /// <summary>Why an external run may not start this agent, or null when it may.</summary>
    public static AgentRefusal? RefuseAgent(AutomationRun run, string? harness, string? permissions, bool sandboxAvailable)
    {
        if (!IsExternal(run))
        {
            return null;
        }

        if (harness is not null && harness != AgentHarnesses.Claude && harness != AgentHarnesses.Codex)
        {
            return new AgentRefusal($"A run started from outside uses Claude Code or Codex, not “{harness}”.", "external.harness");
        }

        if (permissions == AgentPermissions.FullAccess && run.External is { FullAccess: false })
        {
            return new AgentRefusal("A run started from outside has no full access unless its webhook was created with it.",
                "external.fullAccess");
        }

        if (permissions != AgentPermissions.ReadOnly && permissions != AgentPermissions.FullAccess && !sandboxAvailable)
        {
            return new AgentRefusal("A run started from outside changes files only inside a sandbox, and none is available here.",
                "external.sandbox");
        }

        return null;
    }

    /// <summary>Whether the run talks in the chat channel (Telegram) at all.</summary>
    public static bool ConversationEnabled(AutomationRun run, WorkflowGraph graph) => !IsExternal(run);

    /// <summary>Whether this question is posted to the chat channel.</summary>
    public static bool PostsQuestion(AutomationRun run, WorkflowGraph graph, string kind, WorkflowNode node) =>
        ConversationEnabled(run, graph);

    /// <summary>Whether a start node keeps its conversation in Zensavex (no chat channel named).</summary>
    public static bool KeepsConversationInZensavex(WorkflowNode node) =>
        node.GetText("conversation") is null or "zensavex";

    /// <summary>Marks text taken from an external trigger.</summary>
    public static string MarkUntrusted(string text) => UntrustedOpen + text + UntrustedClose;
}

/// <summary>Why an agent is not started: the text for the run page and a short code.</summary>
public sealed record AgentRefusal(string Detail, string Error);

/// <summary>The gate used when no Zensavex server is connected: a delivery's effects cannot be authorized,
/// so they are refused; no other run asks.</summary>
public sealed class NoServerExternalEffectGate : IExternalEffectGate
{
    public static NoServerExternalEffectGate Instance { get; } = new();

    private NoServerExternalEffectGate()
    {
    }

    public Task<ExternalEffectDecision> AuthorizeAsync(AutomationRun run, ExternalEffect effect, CancellationToken ct) =>
        Task.FromResult(ExternalRunPolicy.IsDelivery(run)
            ? ExternalEffectDecision.Refuse("no_server")
            : ExternalEffectDecision.Allow);
}

/// <summary>The server refused an effect while it was being made.</summary>
public sealed class ExternalEffectRefusedException(ExternalEffect effect, string reason)
    : InvalidOperationException($"The Zensavex server refused the {effect} ({reason}).")
{
    public ExternalEffect Effect { get; } = effect;

    public string Reason { get; } = reason;
}
