using Zensavex.Application.Dto.Automation;
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One blocking issue found when checking proposed text.</summary>
/// <param name="Line">One-based line, or <c>null</c> for a whole-document issue.</param>
/// <param name="NodeId">The node the issue concerns, when known.</param>
/// <param name="Message">What is wrong — phrased so a model can act on it.</param>
public sealed record ProposalProblem(int? Line, string? NodeId, string Message);

/// <summary>The outcome of checking proposed workflow text.</summary>
/// <param name="Accepted">True when nothing blocks activation.</param>
/// <param name="Text">The text exactly as checked. Never altered.</param>
/// <param name="Document">The workflow parsed from <paramref name="Text"/>.</param>
/// <param name="Problems">Every blocking issue; empty when accepted.</param>
/// <param name="UnknownUses">Capabilities named that are not registered.</param>
/// <param name="UnknownEvents">Event names named that nothing produces.</param>
public sealed record ProposalCheck(
    bool Accepted,
    string Text,
    WorkflowDocument Document,
    ImmutableArray<ProposalProblem> Problems,
    ImmutableArray<string> UnknownUses,
    ImmutableArray<string> UnknownEvents)
{
    /// <summary>Names the validator itself reports as unknown, with why.</summary>
    public ImmutableDictionary<string, string> Unknown { get; init; } = ImmutableDictionary<string, string>.Empty;
}
