namespace Zensavex.Application.Services;

/// <summary>
/// Singleton signal fired when the UI already open in this window is asked to bring a
/// given worktree's terminal forward, instead of opening another instance of itself.
/// </summary>
public interface IWorktreeFocusNotifier
{
    /// <summary>
    /// The string argument is the worktree path passed to Notify.
    /// </summary>
    event EventHandler<string> WorktreeFocusRequested;
    /// <summary>
    /// Takes a path rather than an id.
    /// </summary>
    void Notify(string worktreePath);
}
