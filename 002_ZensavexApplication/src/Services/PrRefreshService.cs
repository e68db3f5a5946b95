using System.Threading.Channels;
using Zensavex.Domain.Enums;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// The hosted side of <see cref="IPrRefreshService"/>: requests for one (repository, branch) that
/// arrive within <see cref="DebounceDelay"/> of each other collapse into one refresh, which runs
/// after the latest of them. The refresh asks <see cref="IPrService.RefreshPrForBranchAsync"/> of
/// each active account that has pull requests in the repository (every active account when none
/// has yet); a failure is logged and swallowed, and <see cref="PrRefreshed"/> is raised only when
/// a refresh succeeded.
/// </summary>
public sealed class PrRefreshService : BackgroundService, IPrRefreshService
{
    internal static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PrRefreshService> _logger;
    private readonly Channel<(Guid RepositoryId, string BranchName)> _requests =
        Channel.CreateUnbounded<(Guid, string)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Dictionary<(Guid, string), long> _latest = new();
    private long _ticket;

    public PrRefreshService(IServiceScopeFactory scopeFactory, ILogger<PrRefreshService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public event EventHandler<PrRefreshedEventArgs>? PrRefreshed;

    public void RequestRefresh(Guid repositoryId, string branchName) =>
        _requests.Writer.TryWrite((repositoryId, branchName));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var key in _requests.Reader.ReadAllAsync(stoppingToken))
            {
                long ticket;
                lock (_latest)
                {
                    ticket = ++_ticket;
                    _latest[key] = ticket;
                }
                _ = RunAfterDebounceAsync(key, ticket, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown.
        }
    }

    private async Task RunAfterDebounceAsync((Guid RepositoryId, string BranchName) key, long ticket, CancellationToken ct)
    {
        try
        {
            await Task.Delay(DebounceDelay, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_latest)
        {
            // A later request for the same key restarted the wait; that one runs instead.
            if (!_latest.TryGetValue(key, out var latest) || latest != ticket)
            {
                return;
            }
            _latest.Remove(key);
        }

        await RefreshAsync(key.RepositoryId, key.BranchName, ct);
    }

    private async Task RefreshAsync(Guid repositoryId, string branchName, CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            var prService = scope.ServiceProvider.GetRequiredService<IPrService>();

            var accounts = await db.PullRequests
                .Where(p => p.RepositoryId == repositoryId && p.IntegrationAccount!.Status == IntegrationAccountStatus.Active)
                .Select(p => p.IntegrationAccountId)
                .Distinct()
                .ToListAsync(ct);
            if (accounts.Count == 0)
            {
                accounts = await db.IntegrationAccounts
                    .Where(a => a.Status == IntegrationAccountStatus.Active)
                    .Select(a => a.Id)
                    .ToListAsync(ct);
            }

            var refreshed = false;
            foreach (var accountId in accounts)
            {
                try
                {
                    await prService.RefreshPrForBranchAsync(repositoryId, accountId, branchName, ct);
                    refreshed = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "PR refresh for {Branch} with account {AccountId} failed", branchName, accountId);
                }
            }

            if (refreshed)
            {
                PrRefreshed?.Invoke(this, new PrRefreshedEventArgs(repositoryId, branchName));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PR refresh for repository {RepositoryId} branch {Branch} failed", repositoryId, branchName);
        }
    }
}
