namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// What grounds a question or a proof obligation: the observation,
/// the line or query that showed it, and the scope it was drawn
/// from. <see cref="SimilarCount"/> is <c>null</c> when the adapter
/// did not compute one.
/// </summary>
public sealed record SetupEvidence(
    string Observation,
    string ExampleId,
    string ExampleText,
    string Project,
    string Scope)
{
    /// <summary>
    /// Outside the constructor, so SimilarCount stays null unless an initializer sets it, and null
    /// is never treated as zero.
    /// </summary>
    public int? SimilarCount { get; init; }
}
