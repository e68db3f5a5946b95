namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Workflow form tabs; Settings is first and is the default.
/// </summary>
public enum WorkflowFormTab
{
    Settings, Data, Policy
}
