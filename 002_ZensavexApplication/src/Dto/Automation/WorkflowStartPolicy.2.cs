/*
 * Workflow start policy; Ask is zero, so it is the default.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowStartPolicy
{
    Ask, Auto
}
