namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Which side of the caption row the subtitle sits on.
/// </summary>
public enum WorkflowSceneTitleBand
{
    /// <summary>
    /// Below is the default value.
    /// </summary>
    Below,

    Above,
}
