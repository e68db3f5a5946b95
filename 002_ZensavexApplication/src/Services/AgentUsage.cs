namespace Zensavex.Application.Services;

/// <summary>
/// Announces a change to the live session-usage surface (<c>docs/agents-session-info-popover.md</c>).
/// </summary>
public interface IAgentUsageNotifier
{
	/// <summary>Raised by <see cref="Notify"/>.</summary>
	event EventHandler<AgentUsageUpdate>? UsageChanged;

	/// <summary>
	/// Raises UsageChanged with the given update.
	/// </summary>
	void Notify(AgentUsageUpdate e);
}

/// <summary>
/// Holds the live per-session usage, keyed by working directory, and the nested sessions a parent started.
/// </summary>
public interface IAgentUsageStore
{
	/// <summary>
	/// A null tabIds returns every session for the working directory without filtering by tab.
	/// </summary>
	IReadOnlyList<AgentSessionUsage> GetSessions(string cwd, IReadOnlyCollection<string>? tabIds = null);

	/// <summary>
	/// Drops all usage held for the directory; ForgetTab clears a single tab's entries instead.
	/// </summary>
	void Forget(string cwd);

	void ForgetTab(string tabId);

	/// <summary>
	/// Records a session started by the parent so that GetNestedSessions can list it.
	/// </summary>
	void RecordNested(string parentSessionId, AgentStatusEvent e);

	IReadOnlyList<NestedAgentSession> GetNestedSessions(string parentSessionId);

	/// <summary>
	/// Raised when stored usage changes, separately from IAgentUsageNotifier.UsageChanged.
	/// </summary>
	event EventHandler<AgentUsageChange>? Changed;
}
