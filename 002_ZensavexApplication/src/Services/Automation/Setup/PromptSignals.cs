using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What one transcript prompt matched in the fixed system lexicon — the per-prompt projection the extractor builds a candidate skill from.
/// </summary>
/// <param name="Command">The leading <c>/command</c> when the prompt opens with one, lower-cased (<c>"/work"</c>); <c>null</c> when it opens with prose. Carried whether or not the
/// command has arguments and whether or not it is a built-in — <see cref="HasWorkflowCommand"/> tells the two kinds apart.</param>
/// <param name="CommandHasArguments">Whether text follows the command (<c>/work DEVOPS-1</c>).</param>
/// <param name="IssueKeys">Issue keys whose prefix is not on the denylist, de-duplicated in order of first appearance — each key counted once even when the prompt
/// names it twice.</param>
/// <param name="Systems">The <see cref="HistorySignals.SystemNames"/> buckets that matched, in the fixed lexicon order rather than order of appearance, so two prompts naming the
/// same systems in a different order project the same systems.</param>
/// <param name="Hosts">Host names pulled from explicit URLs only, lower-cased and de-duplicated in order of first appearance — they are never inferred from names in prose.</param>
/// <param name="Decision">The directive the prompt consists of (<see cref="HistorySignals.DecisionOf"/>), lower-cased; <c>null</c> when it is not one.</param>
public sealed record PromptSignals(
    string? Command,
    bool CommandHasArguments,
    ImmutableArray<string> IssueKeys,
    ImmutableArray<string> Systems,
    ImmutableArray<string> Hosts,
    string? Decision)
{
    /// <summary>Whether the prompt opens with a command that is not one of the harness's built-ins.</summary>
    public bool HasWorkflowCommand { get => Command is not null && !HistorySignals.IsBuiltInCommand(Command); }

    /// <summary>The recurrence bucket the prompt falls into: the workflow command when there is one
    /// (<see cref="HasWorkflowCommand"/>), so every prompt of <c>/work</c> shares the bucket whatever systems a particular one names — otherwise the first matching system,
    /// otherwise <c>"issue"</c> when it names an issue key, otherwise <c>null</c> (<c>/exit</c>, <c>"да"</c>).</summary>
    public string? Category { get => HasWorkflowCommand ? Command : Systems.Length > 0 ? Systems[0] : IssueKeys.Length > 0 ? "issue" : null; }
}
