using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One data link returned by <see cref="Zensavex.Application.Services.Automation.Store.ProjectWorkflowStore.FindDataLinks"/>,
/// as it appears in a workflow's <c>nodes[].ports[].dataLinks[]</c>.
/// </summary>
/// <param name="From">The port end that declared the link (<c>port:node:port</c>).</param>
/// <param name="To">The port end it reaches (<c>port:node:port</c>).</param>
/// <param name="Label">The link's label, or <see langword="null"/> when unlabelled.</param>
public sealed record WorkflowDataLink(string From, string To, string? Label);

/// <summary>
/// The geometry of one drawn data link path.
/// </summary>
public sealed record WorkflowDataLinkPath(
    WorkflowDataLink Link,
    int Index,
    WorkflowPoint Start,
    WorkflowPoint Control1,
    WorkflowPoint Control2,
    WorkflowPoint End,
    WorkflowPoint EndDirection,
    double Dip,
    WorkflowPoint Lowest,
    WorkflowPoint LabelAnchor,
    WorkflowRect Bounds);
