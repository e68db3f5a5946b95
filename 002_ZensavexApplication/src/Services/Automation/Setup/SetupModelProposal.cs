namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The writer's exact proposal answer.</summary>
/// <param name="Name">Behavior name.</param>
/// <param name="Description">One-line operator description.</param>
/// <param name="Yaml">Investigator-ready behavior YAML.</param>
/// <param name="Changes">One-line shape of each alternative behavior for review.</param>
/// <param name="Evidence">Verified quotes behind the proposed elements.</param>
/// <param name="Elements">Behavior elements proposed for the selected pattern.</param>
/// <param name="Rules">Machine rule contract, carried beside the YAML.</param>
internal sealed record SetupModelProposal(
    string Name,
    string Description,
    string Yaml,
    System.Collections.Immutable.ImmutableArray<string> Changes,
    System.Collections.Immutable.ImmutableArray<SetupModelEvidence> Evidence,
    System.Collections.Immutable.ImmutableArray<SetupProposedElement> Elements,
    SetupModelRules Rules);
