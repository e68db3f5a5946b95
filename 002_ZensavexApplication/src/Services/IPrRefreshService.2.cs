namespace Zensavex.Application.Services;

/// <summary>
/// On-demand PR refresh trigger keyed on (repository, branch).
/// </summary>
public interface IPrRefreshService
{
    /// <summary>
    /// Raised once a refresh requested through RequestRefresh has completed.
    /// </summary>
    event EventHandler<PrRefreshedEventArgs> PrRefreshed;
    /// <summary>
    /// Returns void: the refresh runs elsewhere and its completion arrives through PrRefreshed.
    /// </summary>
    void RequestRefresh(Guid repositoryId, string branchName);
}
