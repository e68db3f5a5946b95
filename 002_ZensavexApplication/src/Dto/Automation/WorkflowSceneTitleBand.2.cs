/*
 * Where a title band sits, below or above; Below is the default.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowSceneTitleBand
{
    Below, Above
}
