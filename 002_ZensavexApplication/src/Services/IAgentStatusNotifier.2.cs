namespace Zensavex.Application.Services;

/// <summary>
/// In-process fan-out for agent lifecycle events. The IPC host publishes
/// events here after writing them to the database; UI components subscribe.
/// </summary>
public interface IAgentStatusNotifier
{
    /// <summary>
    /// Raised after the event is already persisted, so handlers can read it back from the database.
    /// </summary>
    event EventHandler<AgentStatusEvent>? AgentStatusChanged;

    /// <summary>
    /// Raises AgentStatusChanged on the calling thread; UI subscribers must marshal to their own
    /// thread.
    /// </summary>
    void Notify(AgentStatusEvent e);
}
