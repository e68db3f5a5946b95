namespace Zensavex.Application.Services;

/// <summary>Where an issue status change is offered.</summary>
public enum IssueStatusSurface
{
    WorkspaceCreation,
    PullRequestCreation
}
