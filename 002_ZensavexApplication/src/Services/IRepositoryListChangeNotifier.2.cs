namespace Zensavex.Application.Services;

/// <summary>
/// Singleton signal fired when the set of cataloged repositories changes (added,
/// cloned, initialized, or deleted). Repo-browsing surfaces subscribe to refresh automatically.
/// </summary>
public interface IRepositoryListChangeNotifier
{
    /// <summary>
    /// Carries no payload; subscribers reload the whole repository list.
    /// </summary>
    event EventHandler RepositoriesChanged;

    /// <summary>
    /// Signals that the repository list changed.
    /// </summary>
    void NotifyChanged();
}
