namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The pickup mode the manual start sheet offers.
/// </summary>
public enum WorkflowStartPolicy
{
    /// <summary>
    /// Ask is the default value.
    /// </summary>
    Ask,

    Auto,
}
