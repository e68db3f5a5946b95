namespace Zensavex.Application.Services;

/// <summary>
/// Per-repository git "health" — behind-upstream and needs-pull — discovered by a
/// background pass shared by the surfaces that display it.
/// </summary>
public interface IRepoHealthService
{
    /// <summary>
    /// Latest snapshot for every repository currently tracked.
    /// </summary>
    IReadOnlyDictionary<Guid, RepoHealthSnapshot> Current { get; }

    /// <summary>
    /// Fired after a background pass has replaced a repository's tracked snapshot.
    /// Carries the id of the repository whose snapshot changed.
    /// </summary>
    event EventHandler<Guid> RepositoryHealthChanged;

    /// <summary>
    /// Queues a refresh; null means every repository.
    /// </summary>
    void RequestRefresh(IReadOnlyCollection<Guid>? repositoryIds = null);
}
