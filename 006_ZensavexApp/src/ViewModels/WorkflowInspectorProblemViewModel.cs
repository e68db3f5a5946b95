using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One problem the inspector shows: the message on its own line, and the hint
/// stating the fix. A condition with no teachable fix leaves the hint empty,
/// and a blank hint is treated as the same as none.
/// </summary>
public sealed class WorkflowInspectorProblemViewModel
{
    public WorkflowInspectorProblemViewModel(WorkflowFormProblem problem)
    {
        ArgumentNullException.ThrowIfNull(problem);

        Problem = problem;
    }

    /// <summary>The declaration this view model shows.</summary>
    public WorkflowFormProblem Problem { get; }

    /// <summary>True for a broken step or value; false for an advisory.</summary>
    public bool IsError => Problem.IsError;

    /// <summary>True for an advisory.</summary>
    public bool IsWarning => !Problem.IsError;

    /// <summary>
    /// The message is shown as declared; only the hint is normalised.
    /// </summary>
    public string Message => Problem.Message;

    /// <summary>The fix under the message. Null when there is none to give.</summary>
    public string? Hint => string.IsNullOrWhiteSpace(Problem.Hint) ? null : Problem.Hint;

    public bool HasHint => Hint is not null;

    /// <summary>
    /// The id is keyed by the problem code, so two problems with the same code share an id.
    /// </summary>
    public string AutomationId => "WorkflowInspectorProblem-" + Problem.Code;
}
