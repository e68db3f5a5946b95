using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A choice the builder surfaces as a graph item. Carries the proof
/// obligation its answer discharges.
/// </summary>
public sealed record SetupQuestion(
    string Id,
    string Text,
    ImmutableArray<SetupOption> Options,
    bool Multi,
    bool AllowFreeText,
    string Source)
{
    /// <summary>
    /// Re-declaring Options replaces the positional property, so a default or missing array from
    /// the constructor becomes an empty one through RunCollections.OrEmpty. A `with` expression
    /// that sets Options skips this initializer and keeps whatever array it is given.
    /// </summary>
    public ImmutableArray<SetupOption> Options { get; init; } =
        RunCollections.OrEmpty(Options);

    /// <summary>
    /// What the answer decides. <c>null</c> for a question that
    /// discharges no proof.
    /// </summary>
    public SetupDecision? Decides { get; init; }

    /// <summary>
    /// The words that raised the question, when it came out of a turn: choosing to build again
    /// starts over from them.
    /// </summary>
    public string? TranscriptText { get; init; }

    /// <summary>The id a choice must name to count as an answer to this question.</summary>
    public string AnswerId => Id;

    /// <summary>Whether several options may be picked at once.</summary>
    public bool AllowsSeveralAnswers => Multi;

    /// <summary>The parts the question asks, each with its own options: here the question itself is its one part.</summary>
    public ImmutableArray<SetupQuestionPart> Parts => [new(new SetupQuestionLabel(Id, Text), Options, false)];
}

/// <summary>One asked part of a question: its label, its options, and whether it restates an earlier ask.</summary>
public sealed record SetupQuestionPart(SetupQuestionLabel Part, ImmutableArray<SetupOption> Options, bool Restated);

/// <summary>The id and label a part's picks are echoed under.</summary>
public sealed record SetupQuestionLabel(string Id, string Label);
