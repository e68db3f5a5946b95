namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One link a run shows, with its kind, label, address and state.
/// </summary>
public sealed record WorkflowRunLink(
    WorkflowRunLinkKind Kind,
    string Label,
    string Url,
    string State);
