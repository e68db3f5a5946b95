namespace Zensavex.Application.Services;

/// <summary>
/// Reads Claude transcripts from disk, so results only cover sessions whose cwd falls under the
/// given workspace paths.
/// </summary>
public interface IAgentSessionStatsService
{
    /// <summary>
    /// Returns one <see cref="AgentSessionDaily"/> per day across <paramref name="days"/> covering
    /// every Claude session (one transcript JSONL) whose workspace path falls under one of
    /// <paramref name="workspacePaths"/> — i.e. the worktree checkout, since Claude Code stores a
    /// session's <c>cwd</c> as the repo/worktree directory. Days with no sessions are included with
    /// a count of 0 (so the heatmap gets contiguous cells).
    ///
    /// Per-harness dispatch comes for free: each Zensavex harness records a distinct
    /// <c>claude_config_dir</c>, so passing the harness's config dir scopes the walk to that
    /// profile. Passing no config dirs falls back to walking every profile on disk (the
    /// single-harness layout).
    /// </summary>
    Task<IReadOnlyList<AgentSessionDaily>> GetSessionsPerDayAsync(
        IReadOnlyCollection<string> workspacePaths,
        int days,
        IReadOnlyList<string>? claudeConfigDirs = null,
        CancellationToken cancellationToken = default);

    /// <summary>AI usage (Claude transcripts) for a worktree or repository over the last
    /// <paramref name="days"/> full UTC days: a per-day session timeline plus the harness's
    /// local-transcript session/message count over the same window (independent of any IDE
    /// telemetry, which does not exist for every harness). See <see cref="GetSessionsPerDayAsync"/>
    /// for the <paramref name="claudeConfigDirs"/> harness-scoping mechanism.</summary>
    Task<AiUsagePeriodSummary> GetUsageAsync(
        IReadOnlyCollection<string> workspacePaths,
        int days,
        IReadOnlyList<string>? claudeConfigDirs = null,
        CancellationToken cancellationToken = default);
}
