namespace Zensavex.Application.Services;

public interface IPrChangedNotifier
{
    // Raised after EVERY completed PR sync — whatever the trigger (worker
    // loop, manual "sync now", background attach sync, PR-creation follow-up)
    // and whether or not the pass set changed. A payload-blind signal: open
    // PR-facing pages re-query on it, so a sync that changed nothing costs one
    // cheap re-query, while no sync path can forget to announce.
    event EventHandler<Guid>? PullRequestsChanged;

    /// <summary>
    /// Call once per completed sync, including one that changed nothing. The Guid is the repository
    /// whose PR pages should re-query.
    /// </summary>
    void NotifyChanged(Guid repositoryId);
}
