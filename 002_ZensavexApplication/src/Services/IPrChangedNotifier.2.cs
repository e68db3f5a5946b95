namespace Zensavex.Application.Services;

/// <summary>
/// Singleton signal fired when local PR data changes. Surfaces subscribe to
/// refresh their PR lists when the user runs an explicit sync or the background
/// poller writes new data.
/// </summary>
public interface IPrChangedNotifier
{
    /// <summary>
    /// The Guid argument is the repository whose PR data changed, so subscribers can ignore other
    /// repositories.
    /// </summary>
    event EventHandler<Guid> PullRequestsChanged;
    /// <summary>
    /// Raises PullRequestsChanged for the given repository.
    /// </summary>
    void NotifyChanged(Guid repositoryId);
}
