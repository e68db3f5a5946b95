using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Publishes every <see cref="AgentStatusEvent"/> passed to <see cref="Notify"/> to the subscribers of <see cref="AgentStatusChanged"/>.
/// </summary>
/// <remarks>
/// Subscribers are called serially on the publishing thread, in subscription order, so an early subscriber's state mutation is visible to later subscribers in the same publish.
/// </remarks>
public sealed class AgentStatusNotifier : IAgentStatusNotifier
{
  /// <inheritdoc/>
  public event EventHandler<AgentStatusEvent>? AgentStatusChanged;

  /// <inheritdoc/>
  public void Notify(AgentStatusEvent e)
  {
    // The null-conditional read takes one snapshot of the delegate, so publishing with no
    // subscribers does nothing. An exception thrown by a subscriber stops later subscribers and
    // reaches the caller.
    AgentStatusChanged?.Invoke(this, e);
  }
}
