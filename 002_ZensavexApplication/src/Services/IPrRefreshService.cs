namespace Zensavex.Application.Services;

// Debounced per-(repo, branch) background PR_GET refresh: a ref/HEAD change
// schedules one full refresh; the latest press of a burst wins. Mention
// notifications are a live bundled signal (filtered search/issues overlaid on
// the listing), not part of this refresh; a task failure is the swallowed
// client-error path. Raises PrRefreshed on refresh success only — the sole
// subscriber invalidates the renderer's PR banner cache so a branch whose PR
// transitioned away (merged elsewhere) loses its poisoned banner.
public interface IPrRefreshService
{
    /// <summary>
    /// Raised on success only. A failed refresh leaves the banner cache as it was.
    /// </summary>
    event EventHandler<PrRefreshedEventArgs>? PrRefreshed;

    /// <summary>
    /// Returns immediately. Repeated calls for the same repository and branch within a burst
    /// collapse into one refresh, with the latest call winning.
    /// </summary>
    void RequestRefresh(Guid repositoryId, string branchName);
}
