namespace Zensavex.Application.Services.Automation.Runs;

// What a step does when it fails: ask a person, fail the run, or go to a target node.
public enum RunFailureAction
{
    /// <summary>
    /// The step outcome on failure; Target goes to the node the step names.
    /// </summary>
    Ask,
    Fail,
    Target,
}
