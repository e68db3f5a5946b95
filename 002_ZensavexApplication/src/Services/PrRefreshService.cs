using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Debounced per-(repository, branch) refresh of the branch's pull request: a request schedules
/// one refresh after a short quiet period, later requests for the same pair in that period push it
/// back, and the refresh asks the repository's first account through <see cref="IPrService"/>.
/// </summary>
public sealed class PrRefreshService(
    IServiceScopeFactory scopeFactory,
    ILogger<PrRefreshService> logger) : IHostedService, IPrRefreshService, IDisposable
{
    internal static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly ILogger<PrRefreshService> _logger = logger;
    private readonly ConcurrentDictionary<(Guid, string), CancellationTokenSource> _pending = new();
    private readonly CancellationTokenSource _stopping = new();

    public event EventHandler<PrRefreshedEventArgs>? PrRefreshed;

    public void RequestRefresh(Guid repositoryId, string branchName)
    {
        if (_stopping.IsCancellationRequested || string.IsNullOrWhiteSpace(branchName))
            return;
        var key = (repositoryId, branchName);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        // The latest request wins: an earlier one still waiting is cancelled.
        _pending.AddOrUpdate(key, cts, (_, old) => { old.Cancel(); return cts; });
        _ = RunAsync(repositoryId, branchName, cts);
    }

    private async Task RunAsync(Guid repositoryId, string branchName, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(Debounce, cts.Token);
            using var scope = _scopeFactory.CreateScope();
            var accounts = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                .ListForRepositoryAsync(repositoryId, cts.Token);
            if (accounts.Count == 0)
                return;
            await scope.ServiceProvider.GetRequiredService<IPrService>()
                .RefreshPrForBranchAsync(repositoryId, accounts[0].Id, branchName, cts.Token);
            PrRefreshed?.Invoke(this, new PrRefreshedEventArgs(repositoryId, branchName));
        }
        catch (OperationCanceledException)
        {
            // Superseded by a later request, or stopping.
        }
        catch (Exception ex)
        {
            // A failed refresh leaves the banner cache as it was.
            _logger.LogDebug(ex, "PR refresh for {Branch} in {RepoId} failed", branchName, repositoryId);
        }
        finally
        {
            _pending.TryRemove(new KeyValuePair<(Guid, string), CancellationTokenSource>((repositoryId, branchName), cts));
            cts.Dispose();
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose() => _stopping.Dispose();
}
