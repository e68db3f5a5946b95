namespace Zensavex.Application.Services;

/// <summary>
/// The process-wide seam that announces agent status changes to every subscriber.
/// </summary>
public interface IAgentStatusNotifier
{
	/// <summary>Raised by <see cref="Notify"/>.</summary>
	event EventHandler<AgentStatusEvent>? AgentStatusChanged;

	/// <summary>
	/// Raises AgentStatusChanged for every subscriber of the process-wide notifier.
	/// </summary>
	void Notify(AgentStatusEvent e);
}
