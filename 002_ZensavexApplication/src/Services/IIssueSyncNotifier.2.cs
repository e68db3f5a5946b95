namespace Zensavex.Application.Services;

/// <summary>
/// Singleton signal fired when local issue sync data changes. Surfaces subscribe to
/// refresh their issue lists.
/// </summary>
public interface IIssueSyncNotifier
{
    /// <summary>
    /// Raised by NotifyChanged and carries no payload, so subscribers reload their whole issue
    /// list.
    /// </summary>
    event EventHandler IssuesChanged;

    /// <summary>
    /// Raises IssuesChanged.
    /// </summary>
    void NotifyChanged();
}
