using Zensavex.Application.Services.Automation;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// What the editor's document view gets back when it requests an editing
/// session (workflow-editor Section 7): the open outcome (including
/// degradation notes that the caller must surface) and, when opening
/// succeeded, the session — null when opening was refused (at the workflow
/// count limit) and nothing was opened.
/// </summary>
public sealed record WorkflowEditorOpenResult(WorkflowOpenOutcome Outcome, WorkflowEditorSession? Session = null)
{
    /// <summary>True when a session was created and must be released on close.</summary>
    public bool IsOpened => Session is not null;
}
