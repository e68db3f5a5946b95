using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Harness-agnostic, per-day agent-session usage over Zensavex's own workspaces: sessions
/// per day and per-session active time. Each harness counts what it records — Claude a
/// session, Codex a thread — from its own files, so the harness's own sidechain and
/// subagent records stay out. The usage dashboards sit on this port rather than on any
/// one harness's store, so adding a harness adds no consumer code.
/// </summary>
public interface IAgentSessionStatsService
{
	/// <summary>
	/// One <see cref="AgentSessionDaily"/> per session that began in the window, across the
	/// given profile directories. A session a resync has already purged from a Claude profile
	/// no longer exists on disk and so is no longer counted for that profile (limits.md).
	/// </summary>
	Task<IReadOnlyList<AgentSessionDaily>> GetSessionsPerDayAsync(
		IReadOnlyCollection<string> workspacePaths,
		int days,
		IReadOnlyList<string>? claudeConfigDirs = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// The window's per-minute working-time series, token totals and per-day activity — Zensavex's own
	/// estimate from transcripts and turn timing. Where the window reaches Claude's own usage
	/// limits, those are the authoritative percentages.
	/// </summary>
	Task<AiUsagePeriodSummary> GetUsageAsync(
		IReadOnlyCollection<string> workspacePaths,
		int days,
		IReadOnlyList<string>? claudeConfigDirs = null,
		CancellationToken cancellationToken = default);
}
