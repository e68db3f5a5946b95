using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Setup provider payloads shared by more than one provider — the question, the evidence,
/// the rule decisions and the proposal. These are what a provider assembles and what the
/// session, the gate and the resource all read, so they stay plain records.
/// </summary>
internal sealed record SetupModelQuestion(
    string Id, string Text, ImmutableArray<SetupOption> Options,
    bool Multi, bool AllowFreeText, SetupDecision? Decides = null);

/// <summary>
/// One evidence line with the example and the project and scope that justified it.
/// </summary>
internal sealed record SetupModelEvidence(string Observation, string ExampleId,
    string? Project, string? Scope);

/// <summary>
/// Rule decisions a provider commits to rather than asking about. Empty collections and
/// null strings mean "nothing decided".
/// </summary>
internal sealed record SetupModelRules(
    string? Project,
    string? Connection,
    ImmutableArray<string> InProgress,
    ImmutableArray<string> Testing,
    ImmutableArray<string> Returned,
    ImmutableArray<string> Done,
    string? OnReturn,
    string? ReturnHarness,
    string? MergeMode,
    string? MergeStrategy,
    bool MayComment,
    bool MayTransition);

/// <summary>
/// A proposal from one provider: a named model with its description, the model file to
/// author, what changed, the evidence behind it, the elements to adopt alongside it and the
/// rule decisions the provider commits to.
///
/// <paramref name="Yaml"/> is the model the consumer authors. <paramref name="Elements"/> are
/// the elements the consumer authors alongside it. <paramref name="Rules"/> are the rule
/// decisions this provider is committing to rather than asking about.
/// </summary>
internal sealed record SetupModelProposal(
    string Name,
    string Description,
    string Yaml,
    ImmutableArray<string> Changes,
    ImmutableArray<SetupModelEvidence> Evidence,
    ImmutableArray<SetupProposedElement> Elements,
    SetupModelRules Rules);
