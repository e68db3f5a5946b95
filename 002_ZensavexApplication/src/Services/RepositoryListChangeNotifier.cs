namespace Zensavex.Application.Services;

/// <summary>
/// Raises when the user signals that the repository/worktree list UI should update
/// (e.g. after adding, forgetting, or reordering repositories from Settings).
/// </summary>
public sealed class RepositoryListChangeNotifier : IRepositoryListChangeNotifier
{
    public event EventHandler? RepositoriesChanged;

    /// <summary>
    /// Handlers run synchronously on the caller's thread; with no subscribers the call does
    /// nothing.
    /// </summary>
    public void NotifyChanged() => RepositoriesChanged?.Invoke(this, EventArgs.Empty);
}
