namespace Zensavex.Application.Services;

/// <summary>
/// In-process pub/sub fired when an issue sync has persisted rows an open view shows.
/// </summary>
public sealed class IssueSyncNotifier : IIssueSyncNotifier
{
    public event EventHandler? IssuesChanged;

    public void NotifyChanged() => IssuesChanged?.Invoke(this, EventArgs.Empty);
}
