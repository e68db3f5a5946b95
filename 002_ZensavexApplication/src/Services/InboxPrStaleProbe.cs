using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Asks the provider about stored pull requests one by one, by id, when a list feed could not vouch
/// for them: rows kept open by an incomplete feed, and rows that left the feed without an observed
/// ending. Each row is asked at most once per interval; a failed or empty answer leaves it as it is.
/// </summary>
internal static class InboxPrStaleProbe
{
    /// <summary>Least time between two probes of the same row.</summary>
    public static readonly TimeSpan MinProbeInterval = TimeSpan.FromMinutes(15);

    /// <summary>How long after a row left the feed its ending is still looked up.</summary>
    private static readonly TimeSpan EndingLookupWindow = TimeSpan.FromDays(1);

    /// <summary>A lookup by id works for every provider that is configured to list at all.</summary>
    public static bool CanAnswerById(FeedStatus feedStatus) =>
        feedStatus.IncompleteReason != FeedIncompleteReason.NotConfigured;

    /// <summary>Rows kept by an incomplete feed are probed, unless the provider cannot answer.</summary>
    public static bool ShouldProbe(FeedStatus feedStatus) =>
        !feedStatus.IsComplete && CanAnswerById(feedStatus);

    /// <summary>
    /// Rows that left the feed (closed by this pass, or earlier within the lookup window) and whose
    /// ending was never observed.
    /// </summary>
    public static IReadOnlyList<InboxPullRequest> EndingCandidates(
        IEnumerable<InboxPullRequest> existing, IEnumerable<InboxPullRequest> closed, DateTime nowUtc) =>
        closed
            .Concat(existing.Where(r => r.RetiredAt is { } at && at >= nowUtc - EndingLookupWindow))
            .Where(r => r.TerminalObservedAt is null)
            .DistinctBy(r => r.Id)
            .ToList();

    /// <summary>
    /// Probes the kept rows: an ended PR gets its terminal facts, an open one the feed drops
    /// (<paramref name="droppedWhenOpen"/>) is retired.
    /// </summary>
    public static async Task<(int Retired, IReadOnlyList<InboxPullRequest> Ended)> ProbeAndRetireAsync(
        IProvider provider, string token, string? baseUrl, ProviderUser me,
        IReadOnlyList<InboxPullRequest> rows, Func<PrDto, bool> droppedWhenOpen, string label,
        TimeProvider time, ILogger logger, CancellationToken cancellationToken)
    {
        var retired = 0;
        var ended = new List<InboxPullRequest>();
        await ProbeAsync(provider, token, baseUrl, me, rows,
            row => row.LastSyncedAt,
            (row, at) => row.RecordProbeAttempt(at),
            MinProbeInterval,
            (row, dto) =>
            {
                var now = time.GetUtcNow().UtcDateTime;
                if (ApplyEnding(row, dto, now))
                {
                    ended.Add(row);
                    if (row.RetiredAt is not null) retired++;
                }
                else if (droppedWhenOpen(dto) && row.RetiredAt is null)
                {
                    row.RetireAsStale(now);
                    retired++;
                }
                return Task.CompletedTask;
            },
            label, time, logger, cancellationToken);
        return (retired, ended);
    }

    /// <summary>Looks up how the candidates ended; returns those found merged or closed.</summary>
    public static async Task<IReadOnlyList<InboxPullRequest>> ProbeEndingsAsync(
        IProvider provider, string token, string? baseUrl, ProviderUser me,
        IReadOnlyList<InboxPullRequest> candidates, string label,
        TimeProvider time, ILogger logger, CancellationToken cancellationToken)
    {
        var ended = new List<InboxPullRequest>();
        await ProbeAsync(provider, token, baseUrl, me, candidates,
            row => row.TerminalProbedAt,
            (row, at) => row.RecordTerminalProbeAttempt(at),
            MinProbeInterval,
            (row, dto) =>
            {
                if (ApplyEnding(row, dto, time.GetUtcNow().UtcDateTime)) ended.Add(row);
                return Task.CompletedTask;
            },
            label, time, logger, cancellationToken);
        return ended;
    }

    /// <summary>
    /// Reads each due row by id and hands the answer to <paramref name="apply"/>. The attempt is
    /// stamped before the call, so a failing row waits its interval too.
    /// </summary>
    public static async Task ProbeAsync(
        IProvider provider, string token, string? baseUrl, ProviderUser me,
        IReadOnlyList<InboxPullRequest> rows,
        Func<InboxPullRequest, DateTime?> lastProbedAt,
        Action<InboxPullRequest, DateTime> recordAttempt,
        TimeSpan interval,
        Func<InboxPullRequest, PrDto, Task> apply,
        string label, TimeProvider time, ILogger logger, CancellationToken cancellationToken)
    {
        foreach (var row in rows)
        {
            var now = time.GetUtcNow().UtcDateTime;
            if (lastProbedAt(row) is { } last && last > now - interval)
                continue;
            recordAttempt(row, now);

            PrDto? dto;
            try
            {
                dto = await provider.GetPrByIdAsync(token, baseUrl, me, row.RepositoryRemoteUrl, row.ExternalId, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "{Label} probe: could not read {Repo} #{Pr}; asking again later.", label, row.RepositoryName, row.ExternalId);
                continue;
            }
            if (dto is null)
            {
                logger.LogDebug("{Label} probe: {Repo} #{Pr} not found by id; left as it is.", label, row.RepositoryName, row.ExternalId);
                continue;
            }
            await apply(row, dto);
        }
    }

    private static bool ApplyEnding(InboxPullRequest row, PrDto dto, DateTime nowUtc)
    {
        if (dto.State is not (PullRequestState.Merged or PullRequestState.Closed))
            return false;
        row.RecordTerminalFacts(dto.State, dto.MergedAt?.UtcDateTime, dto.MergeCommitSha, dto.TerminalActorKnown ? dto.TerminalActor : null, nowUtc);
        return true;
    }
}
