namespace Zensavex.Domain.Enums;

/// <summary>
/// Kind of tracker a detected PR ticket reference belongs to. The ticket key
/// format is too flat to tell these apart on its own, so it is resolved
/// against the repository's provider.
/// </summary>
public enum TicketRefProvider
{
    /// <summary>
    /// Unknown is zero, so an unresolved reference defaults to it.
    /// </summary>
    Unknown = 0,
    Jira = 1,
    AzureDevOps = 2,
    GitHub = 3,
    Linear = 4,
    Custom = 5
}
