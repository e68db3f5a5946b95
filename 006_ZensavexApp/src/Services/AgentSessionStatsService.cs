using System.Globalization;
using System.Text.Json;
using Zensavex.App.Services.AgentSessions;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// <see cref="IAgentSessionStatsService"/> over the agents' own files: a Claude session is one
/// top-level transcript in a workspace's project directory (subagent transcripts sit one level
/// down and are not sessions), a Codex thread is one rollout whose first record names a workspace
/// as its working directory. A session counts for the local day its first event falls on.
/// Active time is the sum of the gaps between a session's events that are no longer than
/// <see cref="IdleGap"/>; tokens and cost come from the Claude transcripts.
/// </summary>
public sealed class AgentSessionStatsService : IAgentSessionStatsService
{
    /// <summary>A pause longer than this between two events is time away, not work.</summary>
    internal static readonly TimeSpan IdleGap = TimeSpan.FromMinutes(5);

    public async Task<IReadOnlyList<AgentSessionDaily>> GetSessionsPerDayAsync(
        IReadOnlyCollection<string> workspacePaths, int days, IReadOnlyList<string>? claudeConfigDirs = null,
        CancellationToken cancellationToken = default)
    {
        var sessions = await Task.Run(() => Read(workspacePaths, days, claudeConfigDirs, cancellationToken), cancellationToken);
        return sessions
            .GroupBy(s => DateOnly.FromDateTime(s.StartedUtc.ToLocalTime()))
            .OrderBy(g => g.Key)
            .Select(g => new AgentSessionDaily(g.Key, g.Count()))
            .ToList();
    }

    public async Task<AiUsagePeriodSummary> GetUsageAsync(
        IReadOnlyCollection<string> workspacePaths, int days, IReadOnlyList<string>? claudeConfigDirs = null,
        CancellationToken cancellationToken = default)
    {
        var sessions = await Task.Run(() => Read(workspacePaths, days, claudeConfigDirs, cancellationToken), cancellationToken);
        if (sessions.Count == 0) return AiUsagePeriodSummary.Empty;

        var tokens = ClaudeTokenTotals.Zero;
        var active = TimeSpan.Zero;
        double? cost = null;
        int exact = 0, costed = 0;
        foreach (var session in sessions)
        {
            tokens += session.Tokens;
            active += session.Active;
            if (session.CostState is { } record)
            {
                exact++;
                if (record.CostUsd is { } usd)
                {
                    costed++;
                    cost = (cost ?? 0) + usd;
                }
            }
        }
        return new AiUsagePeriodSummary(sessions.Count, tokens, active, cost, exact, costed);
    }

    private sealed record Session(DateTime StartedUtc, TimeSpan Active, ClaudeTokenTotals Tokens, ClaudeCostState? CostState);

    private static List<Session> Read(IReadOnlyCollection<string> workspacePaths, int days,
        IReadOnlyList<string>? claudeConfigDirs, CancellationToken cancellationToken)
    {
        // The window starts at local midnight days-1 days ago, so "7 days" is today and the six before.
        var since = DateTime.Today.AddDays(-(Math.Max(days, 1) - 1)).ToUniversalTime();
        var sessions = new List<Session>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var workspaces = workspacePaths.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.TrimEndingDirectorySeparator(p)).ToHashSet(StringComparer.Ordinal);

        IReadOnlyList<string> configs = claudeConfigDirs is { Count: > 0 } ? claudeConfigDirs : [string.Empty];
        foreach (var config in configs)
        {
            foreach (var workspace in workspaces)
            {
                var dir = ClaudePaths.ProjectDirFor(workspace, config ?? string.Empty);
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir, "*.jsonl", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A file older than the window cannot hold a session that began in it.
                    if (File.GetLastWriteTimeUtc(file) < since || !seen.Add(Path.GetFullPath(file))) continue;
                    if (ReadClaude(file) is { } session && session.StartedUtc >= since) sessions.Add(session);
                }
            }
        }

        foreach (var day in CodexSessionLocator.EnumerateDayDirectories(CodexPaths.SessionsRoot(CodexPaths.Home)))
        {
            string[] files;
            try { files = Directory.GetFiles(day, "rollout-*.jsonl", SearchOption.TopDirectoryOnly); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.GetLastWriteTimeUtc(file) < since) continue;
                byte[]? first;
                try { first = CodexProjectHistorySource.ReadFirstLine(file, CodexProjectHistorySource.DefaultMaxFirstLineBytes); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (first is null || !CodexProjectHistorySource.TryParseSessionMeta(first, out var cwd, out _)
                    || cwd is null || !workspaces.Contains(Path.TrimEndingDirectorySeparator(cwd)))
                    continue;
                if (ReadTimes(file) is { } times && times.Start >= since)
                    sessions.Add(new Session(times.Start, times.Active, ClaudeTokenTotals.Zero, null));
            }
        }
        return sessions;
    }

    private static Session? ReadClaude(string file)
    {
        var accumulator = new ClaudeUsageAccumulator();
        var times = new ActiveTime();
        try
        {
            foreach (var line in File.ReadLines(file))
            {
                accumulator.ConsumeLine(line);
                times.Add(Timestamp(line));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        if (accumulator.EarliestEventUtc is not { } start) return null;
        return new Session(start, times.Total, accumulator.PrimaryTotals + accumulator.SidechainTotals, accumulator.CostState);
    }

    private static (DateTime Start, TimeSpan Active)? ReadTimes(string file)
    {
        var times = new ActiveTime();
        try
        {
            foreach (var line in File.ReadLines(file)) times.Add(Timestamp(line));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return times.First is { } start ? (start, times.Total) : null;
    }

    private static DateTime? Timestamp(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("timestamp", out var ts) && ts.ValueKind == JsonValueKind.String
                   && DateTimeOffset.TryParse(ts.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                ? at.UtcDateTime
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Sums the gaps between consecutive events that are no longer than <see cref="IdleGap"/>.</summary>
    private sealed class ActiveTime
    {
        private DateTime? _last;
        public DateTime? First { get; private set; }
        public TimeSpan Total { get; private set; }

        public void Add(DateTime? at)
        {
            if (at is not { } now) return;
            if (First is null || now < First) First = now;
            if (_last is { } last && now > last && now - last <= IdleGap) Total += now - last;
            if (_last is null || now > _last) _last = now;
        }
    }
}
