using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>Real-work dates for the "days active" counter, bucketed locally.</summary>
/// <remarks>
/// A day is active when there is ZENSAVEX work on it: a commit dated that day by the current
/// Git author, across every repository, or a secondary workspace created that day.
/// </remarks>
public sealed class ActivityStatsService(ZensavexDbContext db, IGitEngine git, ILogger<ActivityStatsService> logger) : IActivityStatsService
{
    private readonly IGitEngine _git = git;
    private readonly ILogger<ActivityStatsService> _logger = logger;

    public async Task<IReadOnlyList<DailyActivityPoint>> GetDailyActivityAsync(Guid? repositoryId, int days, CancellationToken ct = default)
    {
        if (days <= 0)
        {
            return [];
        }

        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // The window includes today, so days = 7 starts six days back; days = 1 is today alone.
        DateOnly firstDay = today.AddDays(-(days - 1));
        // Local midnight of the first day, so commits and workspaces are cut at the same local
        // boundary the buckets use.
        var since = new DateTimeOffset(firstDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local));
        DateTime sinceUtc = since.UtcDateTime;

        var commits = new Dictionary<DateOnly, int>();
        var workspaces = new Dictionary<DateOnly, int>();

        // Resolved once for the whole fan-out: every repository without a local email
        // shares the same global answer.
        var globalEmail = new GlobalEmailCache(_git);

        foreach (RepoRow repo in await LoadTargetReposAsync(repositoryId, ct))
        {
            // Per-repo isolation: one repository's failure (a missing path, a corrupt
            // `.git`, a timeout) must not sink the whole chart.
            try
            {
                string? email = await ResolveAuthorEmailAsync(repo.CanonicalPath, globalEmail, ct);
                if (string.IsNullOrWhiteSpace(email))
                {
                    // No `git user.email` means ZENSAVEX has no reliable attribution
                    // signal for this repository, so it contributes no commit days.
                    _logger.LogDebug("Skipping commit stats for {RepoPath}: no git user.email configured", repo.CanonicalPath);
                    continue;
                }

                // The range is also checked in Bucket, so a timestamp that lands before firstDay
                // after the local conversion is still dropped.
                IReadOnlyList<DateTimeOffset> stamps = await _git.GetCommitTimestampsAsync(repo.CanonicalPath, email, since, ct);
                foreach (DateTimeOffset stamp in stamps)
                {
                    // Normalise to local time before taking the calendar day.
                    Bucket(commits, DateOnly.FromDateTime(stamp.ToLocalTime().DateTime), firstDay, today);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A user-requested cancellation is not a failed repository; let it end
                // the read rather than letting the remaining repositories keep running.
                throw;
            }
            catch (Exception ex)
            {
                // The repository is logged and skipped, so its days simply show no commits instead
                // of failing the chart.
                _logger.LogWarning(ex, "Activity stats failed for repository {RepoId}", repo.Id);
            }
        }

        // A secondary workspace counts on the local day its row was created; CreatedAt
        // is stored as UTC.
        List<DateTime> created = await db.Worktrees.AsNoTracking()
            .Where(w => !w.IsPrimary && w.CreatedAt >= sinceUtc)
            .Where(w => repositoryId == null || w.RepositoryId == repositoryId)
            .Select(w => w.CreatedAt)
            .ToListAsync(ct);
        foreach (DateTime createdAt in created)
        {
            // EF returns the stored value without a kind; marking it UTC first makes ToLocalTime
            // shift it instead of treating it as local already.
            DateTime stamp = DateTime.SpecifyKind(createdAt, DateTimeKind.Utc).ToLocalTime();
            Bucket(workspaces, DateOnly.FromDateTime(stamp), firstDay, today);
        }

        var result = new List<DailyActivityPoint>(days);
        // Every day in the window gets a point, with zero counts on days with no activity, so the
        // chart always has exactly `days` entries.
        for (int i = 0; i < days; i++)
        {
            DateOnly day = firstDay.AddDays(i);
            result.Add(new DailyActivityPoint(
                day,
                commits.GetValueOrDefault(day),
                workspaces.GetValueOrDefault(day)));
        }

        return result;
    }

    /// <summary>
    /// The active repositories (or the one requested) whose path is set and exists on disk.
    /// </summary>
    private async Task<IReadOnlyList<RepoRow>> LoadTargetReposAsync(Guid? repositoryId, CancellationToken ct)
    {
        List<RepoRow> repos = await db.Repositories.AsNoTracking()
            .Where(r => r.Status == RepositoryStatus.Active)
            .Where(r => repositoryId == null || r.Id == repositoryId)
            .Select(r => new RepoRow(r.Id, r.CanonicalPath))
            .ToListAsync(ct);

        // The existence check runs in memory after the query, since a disk probe cannot be
        // translated into SQL.
        return repos.Where(r => !string.IsNullOrWhiteSpace(r.CanonicalPath) && Directory.Exists(r.CanonicalPath)).ToList();
    }

    /// <summary>
    /// The repository's effective email, falling back to the shared global one only when
    /// the repository has none.
    /// </summary>
    private async Task<string?> ResolveAuthorEmailAsync(string repoPath, GlobalEmailCache globalEmail, CancellationToken ct)
    {
        GitUserConfig effective = await _git.GetGitUserAsync(repoPath, ct);
        if (!string.IsNullOrWhiteSpace(effective.Email))
        {
            return effective.Email;
        }

        // Nothing local, so the global identity applies; every repository shares that
        // same answer.
        return await globalEmail.GetAsync(ct);
    }

    private static void Bucket(Dictionary<DateOnly, int> buckets, DateOnly day, DateOnly first, DateOnly last)
    {
        // Drops anything outside the window, including timestamps a time-zone shift pushes past
        // today.
        if (day < first || day > last)
        {
            return;
        }

        buckets[day] = buckets.GetValueOrDefault(day) + 1;
    }

    /// <summary>Memoises one global user-identity resolution across the per-repository fan-out.</summary>
    private sealed class GlobalEmailCache(IGitEngine git)
    {
        private string? _email;
        private bool _resolved;

        /// <summary>
        /// Not thread-safe; it relies on the repositories being processed one after another.
        /// </summary>
        public async Task<string?> GetAsync(CancellationToken ct)
        {
            if (_resolved)
            {
                return _email;
            }

            // A null path asks for the identity outside any repository; a null answer is cached
            // too, so the lookup is made at most once.
            _email = (await git.GetGitUserAsync((string?)null, ct)).Email;
            _resolved = true;
            return _email;
        }
    }

    private sealed record RepoRow(Guid Id, string CanonicalPath);
}
