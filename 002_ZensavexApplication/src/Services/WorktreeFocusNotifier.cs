/*
 * Relays each Notify call's path to WorktreeFocusRequested subscribers synchronously; without
 * subscribers, nothing happens.
 */
namespace Zensavex.Application.Services;

public sealed class WorktreeFocusNotifier : IWorktreeFocusNotifier
{
    public event EventHandler<string>? WorktreeFocusRequested;

    public void Notify(string worktreePath) =>
        WorktreeFocusRequested?.Invoke(this, worktreePath);
}
