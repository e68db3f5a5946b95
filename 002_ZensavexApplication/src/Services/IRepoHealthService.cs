namespace Zensavex.Application.Services;

// Caches lightweight filesystem-only health snapshots per repository so paint
// never blocks on disk probes. Authoritative refreshes are triggered by
// window-focus, settings-open, and the bottom-bar Refresh control.
public interface IRepoHealthService
{
    // Latest snapshot per repository, served from cache. Repositories not
    // present yet (e.g. first paint before the initial probe completes) are
    // absent — callers should treat them as "unknown" rather than failing.
    IReadOnlyDictionary<Guid, RepoHealthSnapshot> Current { get; }

    // Per-repository health transitions — the single repository-change event set
    // the repository library and the assigned-issues grid both subscribe to
    // (IPrChangedNotifier's sibling, so each view stops running its own disk scan).
    event EventHandler<Guid>? RepositoryHealthChanged;

    // Requests a fresh probe. When repositoryIds is null/empty, probes every
    // repository the application knows about; otherwise scopes to the given
    // subset.
    void RequestRefresh(IReadOnlyCollection<Guid>? repositoryIds = null);
}
