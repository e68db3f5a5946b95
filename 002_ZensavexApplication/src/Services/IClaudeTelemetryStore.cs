namespace Zensavex.Application.Services;

/// <summary>
/// Holds the launches Zensavex started and the API request telemetry recorded against them.
/// </summary>
public interface IClaudeTelemetryStore
{
	/// <summary>
	/// A launch registered here can later be closed by tab key or looked up by launch id.
	/// </summary>
	void RegisterLaunch(ClaudeTelemetryLaunch launch);

	void MarkLaunchClosed(string tabKey);

	ClaudeTelemetryLaunch GetLaunchForTab(string tabKey);

	ClaudeTelemetryLaunch GetLaunch(string launchId);

	/// <summary>
	/// Answers whether a token belongs to a launch this store knows.
	/// </summary>
	bool IsKnownToken(string token);

	/// <summary>
	/// Records a batch of API request events against the launches.
	/// </summary>
	void Record(IReadOnlyList<ClaudeApiRequestEvent> events);

	ClaudeTelemetrySession GetSession(string sessionId);

	/// <summary>
	/// A segment is the part of one session that ran under one launch.
	/// </summary>
	ClaudeTelemetrySegment GetSegment(string sessionId, string launchId);

	event EventHandler<ClaudeTelemetryChange>? Changed;
}
