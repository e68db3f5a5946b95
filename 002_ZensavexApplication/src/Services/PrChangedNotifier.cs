using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// In-process pub/sub fired when a repository's cached pull requests change.
/// </summary>
public sealed class PrChangedNotifier : IPrChangedNotifier
{
    public event EventHandler<Guid>? PullRequestsChanged;

    /// <summary>
    /// Handlers run synchronously on the caller's thread; a throwing handler propagates to the
    /// caller.
    /// </summary>
    public void NotifyChanged(Guid repositoryId)
        => PullRequestsChanged?.Invoke(this, repositoryId);
}
