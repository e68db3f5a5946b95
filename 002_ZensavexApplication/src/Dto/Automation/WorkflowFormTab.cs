namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The authoring tabs the form renders.
/// </summary>
public enum WorkflowFormTab
{
    /// <summary>
    /// Settings is first and is therefore the default tab value.
    /// </summary>
    Settings,

    Data,

    Policy,
}
