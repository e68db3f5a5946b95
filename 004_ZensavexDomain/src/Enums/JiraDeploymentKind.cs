/*
 * Jira deployment kind that IJiraDeploymentProbe.DetectAsync returns, or null when no Jira
 * answered.
 */
namespace Zensavex.Domain.Enums;

public enum JiraDeploymentKind
{
    Cloud = 0,
    SelfHosted = 1
}
