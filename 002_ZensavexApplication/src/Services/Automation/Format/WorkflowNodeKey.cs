namespace Zensavex.Application.Services.Automation.Format;

/// <summary>Stable identity for a node field editor.</summary>
/// <param name="Role">Semantic field role.</param>
/// <param name="Field">Workflow field when <paramref name="Role"/> is <see cref="WorkflowNodeKeyRole.Field"/>.</param>
/// <param name="Exit">Outgoing edge when <paramref name="Role"/> is <see cref="WorkflowNodeKeyRole.Exit"/>.</param>
internal readonly record struct WorkflowNodeKey(WorkflowNodeKeyRole Role, WorkflowFieldSpec Field, WorkflowExitSpec Exit);
