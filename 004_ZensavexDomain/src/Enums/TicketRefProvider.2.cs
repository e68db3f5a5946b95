namespace Zensavex.Domain.Enums;

/// <summary>
/// Unknown appears only when classification failed; Custom is for a provider that was classified
/// but is not one of the named ones.
/// </summary>
public enum TicketRefProvider
{
    /// <summary>1.7.0 only - branch-name/path regex fallback couldn't classify.</summary>
    Unknown = 0,

    /// <summary>
    /// Values here do not match ProviderKind's numbering, so convert between the two by name rather
    /// than by cast.
    /// </summary>
    Jira = 1,
    AzureDevOps = 2,
    GitHub = 3,
    Linear = 4,
    Custom = 5
}
