namespace Zensavex.Application.Services;

public interface IIssueSyncNotifier
{
    // Raised after an issue sync persists data that is visible in an
    // already-open assigned-issues view.
    event EventHandler? IssuesChanged;

    /// <summary>
    /// Raises IssuesChanged. Call it only after the sync has persisted, or open views re-query
    /// stale data.
    /// </summary>
    void NotifyChanged();
}
