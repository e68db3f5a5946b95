/*
 * Four states for pull-request checks; an unset value reads None.
 */
namespace Zensavex.Application.Services.Automation.Runs;

public enum PullRequestChecks
{
    None,
    Pending,
    Failed,
    Passed,
}
