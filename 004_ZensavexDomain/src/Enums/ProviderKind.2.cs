/*
 * Six provider kinds numbered one to six; a default zero matches none of them.
 */
namespace Zensavex.Domain.Enums;

public enum ProviderKind
{
    GitHub = 1,
    AzureDevOps = 2,
    GitLab = 3,
    Jira = 4,
    Linear = 5,
    YouTrack = 6,
}
