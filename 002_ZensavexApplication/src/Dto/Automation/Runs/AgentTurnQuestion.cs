using System.Collections.Immutable;
namespace Zensavex.Application.Dto.Automation.Runs;
/// <summary>
/// One ask-back question relayed from an agent turn.
/// </summary>
/// <param name="Text">The question the agent wants answered.</param>
/// <param name="Options">Suggested answers.</param>
/// <param name="Recommendation">A recommended answer, if any.</param>
/// <param name="AllowFreeText">Whether the author may answer outside <paramref name="Options"/>.</param>
/// <param name="Context">Optional surrounding context, echoed to the author.</param>
public sealed record AgentTurnQuestion(
    string Text,
    ImmutableArray<string> Options,
    string Recommendation,
    bool AllowFreeText,
    string? Context = null)
{
    /// <summary>Suggested answers.</summary>
    public ImmutableArray<string> Options { get => field; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Options);
}
