namespace Zensavex.Application.Services;

/// <summary>
/// Watches an agent's transcript for the interruption a key press asked for.
/// </summary>
public interface IAgentTranscriptProbe
{
	/// <summary>Whether the transcript recorded an interrupt after <paramref name="keyPressedUtc"/>.</summary>
	Task<bool> WaitForInterruptAsync(
		string agentKind,
		string transcriptPath,
		DateTime keyPressedUtc,
		CancellationToken cancellationToken = default);
}
