using System.Linq;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the agent observed. The log, not the model's word, produced this, and it says where it looked
/// so the proposal can be checked against the source.
/// </summary>
public sealed class WorkflowSetupEvidenceViewModel
{
    public WorkflowSetupEvidenceViewModel(SetupEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        Observation = evidence.Observation;
        // Blank text becomes null so HasProject and HasExample hide the row instead of showing an
        // empty one.
        Project = string.IsNullOrWhiteSpace(evidence.Project) ? null : evidence.Project;
        Example = string.IsNullOrWhiteSpace(evidence.ExampleText) ? null : "“" + evidence.ExampleText.Trim() + "”";
        // Only "project", in any case, counts as project scope; any other value, null included,
        // reads as a habit.
        ScopeLabel = string.Equals(evidence.Scope, "project", StringComparison.OrdinalIgnoreCase) ? "This project" : "Your habit";
    }

    public string Observation { get; }

    public string? Project { get; }

    public bool HasProject => Project is not null;

    public string? Example { get; }

    public bool HasExample => Example is not null;

    public bool HasNoExample => Example is null;

    /// <summary>Where the observation came from, in words a person reads.</summary>
    public string ScopeLabel { get; }
}
