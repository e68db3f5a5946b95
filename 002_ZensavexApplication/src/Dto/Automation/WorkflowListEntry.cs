namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One row of the workflow catalogue list.
/// </summary>
/// <remarks>
/// Carries everything the workflows pane shows without further
/// ceremony - the id, the kind, the name, the trigger, the event count and the diagnostic counts -
/// plus the first error's position and message for the inline error caption. Handing the presentation
/// layer this narrow row keeps the merged YAML document, its AST and its token list on the server side
/// of the seam, where the workflow-model surface the authoring services already use lives. The row is
/// an immutable record so a listing is a pure value that can be compared, and so a switch over the kind
/// stays exhaustive (:ec MSG-26), and it lives here next to the rest of the Automation DTOs the
/// presentation layer consumes.
/// </remarks>
public sealed record WorkflowListEntry(
    string Id,
    WorkflowListState State,
    string Name,
    string? TriggerEvent = null,
    int TriggerCount = 0,
    int ErrorCount = 0,
    int WarningCount = 0,
    int? ErrorLine = null,
    string? ErrorMessage = null);
