/*
 * Broadcasts a repository-list change to subscribers.
 */
namespace Zensavex.Application.Services;

public sealed class RepositoryListChangeNotifier : IRepositoryListChangeNotifier
{
    public event EventHandler? RepositoriesChanged;

    /// <summary>
    /// With no subscribers the call does nothing.
    /// </summary>
    public void NotifyChanged() =>
        RepositoriesChanged?.Invoke(this, EventArgs.Empty);
}
