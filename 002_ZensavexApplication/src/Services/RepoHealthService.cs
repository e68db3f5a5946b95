using System.Collections.Concurrent;
using System.Threading.Channels;
using Zensavex.Git;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// The health daemon: probes each tracked worktree's status (dirty, conflicts, ahead/behind,
/// missing folder) off the UI thread and keeps the latest snapshot per repository, raising
/// <see cref="RepositoryHealthChanged"/> when a repository's snapshot changes. Probes run when
/// requested and once at start.
/// </summary>
public sealed class RepoHealthService(
    IServiceScopeFactory scopeFactory,
    CliGitEngine git,
    ILogger<RepoHealthService> logger,
    TimeProvider? timeProvider = null) : BackgroundService, IRepoHealthService
{
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly CliGitEngine _git = git;
    private readonly ILogger<RepoHealthService> _logger = logger;
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly ConcurrentDictionary<Guid, RepoHealthSnapshot> _current = new();
    // Null stands for "every repository".
    private readonly Channel<IReadOnlyCollection<Guid>?> _requests =
        Channel.CreateUnbounded<IReadOnlyCollection<Guid>?>(new UnboundedChannelOptions { SingleReader = true });

    public IReadOnlyDictionary<Guid, RepoHealthSnapshot> Current => _current;

    public event EventHandler<Guid>? RepositoryHealthChanged;

    public void RequestRefresh(IReadOnlyCollection<Guid>? repositoryIds = null)
        => _requests.Writer.TryWrite(repositoryIds is { Count: > 0 } ? repositoryIds : null);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Queue one full pass so snapshots exist before anyone asks; the loop below picks it up
        // first.
        RequestRefresh();
        await foreach (var request in _requests.Reader.ReadAllAsync(stoppingToken))
        {
            // Requests that piled up while a probe ran are merged into one pass.
            var all = request is null;
            var ids = new HashSet<Guid>(request ?? []);
            while (_requests.Reader.TryRead(out var more))
            {
                // One null among the merged requests widens the whole pass to every repository.
                if (more is null) all = true;
                else ids.UnionWith(more);
            }

            try
            {
                // A failed pass is logged and the loop waits for the next request; snapshots from
                // earlier passes stay as they were.
                await ProbeAsync(all ? null : ids, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation from shutdown ends the loop; a cancellation from elsewhere
                // falls through to the warning below.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Repository health probe failed");
            }
        }
    }

    internal async Task ProbeAsync(IReadOnlySet<Guid>? repositoryIds, CancellationToken cancellationToken)
    {
        List<(Guid RepositoryId, Guid Id, string Path, bool IsPrimary)> worktrees;
        List<Guid> repositories;
        // The context comes from a scope of its own and is disposed before any git call, so none
        // is held through the slow probes.
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            repositories = await db.Repositories.AsNoTracking()
                .Where(r => repositoryIds == null || repositoryIds.Contains(r.Id))
                .Select(r => r.Id)
                .ToListAsync(cancellationToken);
            worktrees = (await db.Worktrees.AsNoTracking()
                    .Where(w => repositories.Contains(w.RepositoryId))
                    .Select(w => new { w.RepositoryId, w.Id, w.Path, w.IsPrimary })
                    .ToListAsync(cancellationToken))
                .Select(w => (w.RepositoryId, w.Id, w.Path, w.IsPrimary))
                .ToList();
        }

        foreach (var repositoryId in repositories)
        {
            var items = new List<WorktreeHealthItem>();
            foreach (var wt in worktrees.Where(w => w.RepositoryId == repositoryId))
            {
                var missing = !Directory.Exists(wt.Path);
                // A missing folder gets null health and git is not run against it.
                var health = missing ? null : await _git.GetWorktreeHealthAsync(wt.Path, cancellationToken);
                items.Add(new WorktreeHealthItem(wt.Id, wt.Path, wt.IsPrimary, missing, health));
            }

            var snapshot = new RepoHealthSnapshot(repositoryId, _time.GetUtcNow(), items);
            // The comparison leaves out the timestamp, so a pass that finds nothing new raises no
            // event.
            var changed = !_current.TryGetValue(repositoryId, out var previous) || !SameHealth(previous, snapshot);
            // Stored even when unchanged, so the snapshot's time shows the latest probe.
            _current[repositoryId] = snapshot;
            if (changed)
            {
                RepositoryHealthChanged?.Invoke(this, repositoryId);
            }
        }

        // Repositories that are gone lose their snapshot.
        if (repositoryIds is null)
        {
            // Only a full pass knows every repository, so a partial pass never removes one. ToList
            // copies the keys before the dictionary is changed.
            foreach (var gone in _current.Keys.Except(repositories).ToList())
            {
                _current.TryRemove(gone, out _);
                RepositoryHealthChanged?.Invoke(this, gone);
            }
        }
    }

    /// <summary>
    /// Items are compared pairwise in order, so the same worktrees in another order count as a
    /// change.
    /// </summary>
    private static bool SameHealth(RepoHealthSnapshot a, RepoHealthSnapshot b)
        => a.Worktrees.Count == b.Worktrees.Count
           && a.Worktrees.Zip(b.Worktrees).All(p => p.First == p.Second);
}
