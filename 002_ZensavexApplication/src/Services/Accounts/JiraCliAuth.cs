namespace Zensavex.Application.Services.Accounts;

/// <summary>The auth kind in a Jira CLI config.</summary>
public enum JiraCliAuth
{
    Basic,
    Bearer,
    Other
}
