using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// What the first-launch card says for the state one workspace is in.
/// </summary>
public sealed record FirstLaunchLine(
    string Title,
    string Message,
    bool IsAttention,
    FirstLaunchLineAction Action,
    string ActionLabel,
    string TaskText) {

    /// <summary>Shown with the task when it was not delivered to the agent.</summary>
    public const string DeliveryText = "Task wasn't sent";

    public bool HasAction => Action != FirstLaunchLineAction.None;

    public bool HasTask => !string.IsNullOrWhiteSpace(TaskText);

    public string Delivery => DeliveryText;

    public const string SessionChipText = "Session copy ready";

    public LucideIconKind Icon => IsAttention ? LucideIconKind.TriangleAlert : LucideIconKind.ListChecks;

    /// <summary>
    /// Only the first character is upper-cased, so "codex" becomes "Codex". An empty string is
    /// returned as it is, because text[0] would throw.
    /// </summary>
    internal static string Capitalized(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Turns a reason into a sentence by trimming it and ending it with a full stop unless it already
    /// ends with punctuation. Returns null when there is no reason.
    /// </summary>
    private static string? Sentence(string? reason) {
        if (string.IsNullOrWhiteSpace(reason)) return null;
        var text = reason.Trim();
        // A reason of "  Port busy " becomes "Port busy."; "Is it running?" is kept as it is.
        return text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";
    }

    /// <summary>
    /// The product name for a known agent kind, otherwise "your agent".
    /// </summary>
    internal static string AgentNameFor(string kind) =>
        kind is "claude" or "codex" or "opencode" or "antigravity" || Zensavex.App.Services.AiHarness.IsCatalogKind(kind)
            ? AgentInstallHints.ProductNameFor(kind)
            : "your agent";

    /// <summary>
    /// Returns null for any state without a case, so callers show no line for it.
    /// </summary>
    internal static FirstLaunchLine? For(
        FirstLaunchState state,
        string? reason,
        Zensavex.Application.Services.FolderSessions.FolderSessionRefusal? refusal,
        string agentName,
        string sessionName,
        string? task) {

        // Messages that begin with the agent name use this capitalized form. The StartAgent
        // message puts the name mid-sentence, so it uses agentName unchanged.
        var name = Capitalized(agentName);

        return state switch {
            FirstLaunchState.Held =>
                new("Agent didn't start.", name + " hasn't started in " + sessionName + " yet. Start the agent opens it and sends your task once.",
                    false, FirstLaunchLineAction.StartAgent, "Start the agent", task),

            // The app restarted before the agent started, so the task has to be pasted by hand.
            FirstLaunchState.StartAgent =>
                new("Agent didn't start.", $"Zensavex restarted before {agentName} started in {sessionName}. Copy your task, start the agent, "
                    + "then paste it when the agent is ready.",
                    false, FirstLaunchLineAction.StartAgent, "Start the agent", task),

            // A folder already in use offers recovery instead of a retry.
            FirstLaunchState.Refused =>
                new("Agent didn't start.", Sentence(reason) ?? sessionName + " can't start its agent right now.",
                    true,
                    refusal == Zensavex.Application.Services.FolderSessions.FolderSessionRefusal.FolderInUse
                        ? FirstLaunchLineAction.OpenToRecover
                        : FirstLaunchLineAction.Retry,
                    refusal == Zensavex.Application.Services.FolderSessions.FolderSessionRefusal.FolderInUse
                        ? "Open to recover"
                        : "Retry",
                    task),

            FirstLaunchState.Failed =>
                new("Agent didn't start.", Sentence(reason) ?? name + " couldn't start in " + sessionName + ".",
                    true, FirstLaunchLineAction.Retry, "Retry", task),

            FirstLaunchState.NeedsRecovery =>
                new("Agent didn't start.", sessionName + " needs recovery before its agent can start.",
                    true, FirstLaunchLineAction.OpenToRecover, "Open to recover", task),

            _ => null,
        };
    }
}
