using System.Reflection;
using System.Runtime.InteropServices;
using Zensavex.Application.Services;
using Zensavex.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace Zensavex.App.Services;

/// <summary>
/// Velopack-backed in-app updater.
/// </summary>
internal sealed class VelopackUpdateService : IUpdateService
{
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Func<string, UpdateManager> _createManager;
    private readonly Lock _gate = new();

    /// <summary>
    /// Null until the first check builds it.
    /// </summary>
    private UpdateManager? _manager;

    /// <summary>
    /// The normalized channel that built _manager, so a channel switch rebuilds the manager.
    /// </summary>
    private string? _managerChannel;

    /// <summary>
    /// The update the most recent successful check resolved, or null. Guarded by _gate.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    private (UpdateManager, UpdateInfo)? _downloaded;
    private UpdateCheckResult? _lastResult;
    private Task<UpdateInfoDto?>? _check;

    public VelopackUpdateService(
        ILogger<VelopackUpdateService> logger,
        IServiceScopeFactory scopeFactory)
        : this(logger, scopeFactory, null)
    {
    }

    internal VelopackUpdateService(
        ILogger<VelopackUpdateService> logger,
        IServiceScopeFactory scopeFactory,
        Func<string, UpdateManager>? createManager)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _createManager = createManager ?? CreateFeedManager;
    }

    private static string? GetExplicitChannel()
    {
        // On macOS the channel is pinned to the process architecture; on Windows, null leaves
        // Velopack's default channel.
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "osx-arm64"
            : "osx-x64";
    }

    private UpdateManager CreateFeedManager(string releaseChannel)
    {
        var baseUrl = UpdateUrlProvider.BaseUrl(UpdateUrlProvider.PlatformDir(), releaseChannel);
        var options = new UpdateOptions { ExplicitChannel = GetExplicitChannel() };
        _logger.LogInformation("Velopack: update source {BaseUrl} (channel {Channel})", baseUrl, releaseChannel);
        return new UpdateManager(
            new SimpleWebSource(baseUrl, null, 30),
            options: options);
    }

    private async Task<UpdateManager> GetManagerAsync()
    {
        // The stable default does not reflect the user's setting, so a beta user's first check would go stable and offer a downgrade. Resolve the configured channel first.
        string normalizedChannel;
        using (var scope = _scopeFactory.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var rawChannel = await settings.GetAsync("update.channel").ConfigureAwait(false);
            normalizedChannel = UpdateUrlProvider.NormalizeChannel(rawChannel);
        }
        // The gate is taken only after the await: a Lock scope must not be held across an await.
        using (_gate.EnterScope())
        {
            if (_manager is not null && _managerChannel == normalizedChannel)
            {
                return _manager;
            }
        }

        // The manager is built outside the lock, so two concurrent callers could both build one;
        // the last to store it wins.
        var manager = _createManager(normalizedChannel);
        using (_gate.EnterScope())
        {
            _manager = manager;
            _managerChannel = normalizedChannel;
            // A channel change drops the pending update, so an update found on the old feed cannot
            // be downloaded through the new manager.
            _pendingUpdate = null;
        }
        return manager;
    }

    public string CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
        ?? typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    public UpdateCheckResult? LastResult
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _lastResult;
            }
        }
    }

    public string? HeldVersion
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _pendingUpdate?.TargetFullRelease.Version.ToString();
            }
        }
    }

    public Task<UpdateInfoDto?> CheckAsync(CancellationToken cancellationToken = default)
    {
        Task<UpdateInfoDto?> task;
        using (_gate.EnterScope())
        {
            // Concurrent callers share the running check instead of starting another one.
            if (_check is null || _check.IsCompleted)
            {
                _check = Task.Run(RunCheckAsync);
                // Observe the exception so a failed check nobody awaits does not surface as an unobserved task exception.
                _check.ContinueWith(t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            task = _check;
        }
        // Cancelling stops only this caller's wait; the shared check keeps running for the others.
        return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
    }

    private async Task<UpdateInfoDto?> RunCheckAsync()
    {
        try
        {
            var manager = await GetManagerAsync().ConfigureAwait(false);
            if (!manager.IsInstalled)
            {
                _logger.LogInformation("Velopack: app not installed via setup, skipping update check");
                // Record it: stopping here would leave LastResult null, which the consumer cannot tell apart from a ready up-to-date answer.
                Record(UpdateCheckStatus.Unavailable, null);
                return null;
            }
            var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            var result = info is null
                ? null
                : new UpdateInfoDto(CurrentVersion, info.TargetFullRelease.Version.ToString());
            using (_gate.EnterScope())
            {
                _pendingUpdate = info;
                _lastResult = new UpdateCheckResult(
                    result is null ? UpdateCheckStatus.UpToDate : UpdateCheckStatus.UpdateAvailable, result, DateTimeOffset.UtcNow);
            }
            return result;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Velopack: update check failed");
            Record(UpdateCheckStatus.Failed, null);
            // The exception is rethrown after recording, so awaiting callers still see the failure
            // while LastResult shows Failed.
            throw;
        }
    }

    private void Record(UpdateCheckStatus status, UpdateInfoDto? info)
    {
        using (_gate.EnterScope())
        {
            _lastResult = new UpdateCheckResult(status, info, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Downloads the update the last check found; a no-op when there is none.
    /// </summary>
    public async Task DownloadAsync(
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        UpdateManager? manager;
        UpdateInfo? update;
        using (_gate.EnterScope())
        {
            manager = _manager;
            update = _pendingUpdate;
        }
        if (update is null || manager is null)
        {
            return;
        }
        // The manager and update are snapshotted as a pair, so a check completing during the
        // download cannot change what gets recorded as downloaded.
        await manager.DownloadUpdatesAsync(update, p => progress?.Report(p), cancellationToken).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            _downloaded = (manager, update);
        }
    }

    public void ApplyAndRestart()
    {
        UpdateManager? manager;
        UpdateInfo? update;
        using (_gate.EnterScope())
        {
            // Install the downloaded snapshot, taken together as one pair, before falling back to the pending update: reading the two separately would let
            // a newer check land between the reads and pair the wrong manager with the wrong update.
            if (_downloaded is (var downloadedManager, var downloadedUpdate))
            {
                (manager, update) = (downloadedManager, downloadedUpdate);
            }
            else
            {
                (manager, update) = (_manager, _pendingUpdate);
            }
        }

        if (update is null || manager is null)
        {
            return;
        }
        manager.ApplyUpdatesAndRestart(update);
    }
}
