/*
 * Turns one piece of setup evidence into display strings for a reason card. Blank project and
 * example text become null, so each Has flag can hide its line. Non-blank values are trimmed, and
 * the example is wrapped in guillemets.
 */
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>One observed thing the proposal is built from.</summary>
public sealed class WorkflowSetupEvidenceViewModel
{
    public WorkflowSetupEvidenceViewModel(SetupEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        Observation = evidence.Observation;
        Project = string.IsNullOrWhiteSpace(evidence.Project) ? null : evidence.Project.Trim();
        Example = string.IsNullOrWhiteSpace(evidence.ExampleText)
            ? null
            : "«" + evidence.ExampleText.Trim() + "»";
        // The line depends on the example; the project is only appended to it. A project without
        // an example therefore produces no line.
        ExampleLine = Example is null
            ? null
            : Project is null ? Example : Example + " · " + Project;
        // A count that is not above zero gives no text. A count of 1 reads "1 similar request",
        // and 4 reads "4 similar requests".
        SimilarText = evidence.SimilarCount is > 0 and var count
            ? count == 1 ? "1 similar request" : count + " similar requests"
            : null;
    }

    public string Observation { get; }

    public string? Project { get; }

    public bool HasProject => Project is not null;

    public string? Example { get; }

    public bool HasExample => Example is not null;

    /// <summary>The prompt and its project on one breath, for the card's second line.</summary>
    public string? ExampleLine { get; }

    public string? SimilarText { get; }

    public bool HasSimilar => SimilarText is not null;
}
