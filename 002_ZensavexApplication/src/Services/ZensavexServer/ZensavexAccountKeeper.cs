using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// Keeps the signed-in account current in the background: checks it with the server shortly
/// after start, then every few hours, so a session ended elsewhere shows as parked without waiting
/// for the human to open the panel.
/// </summary>
public sealed class ZensavexAccountKeeper : PeriodicSchedulerService
{
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromHours(4);
    internal static readonly TimeSpan CycleMaxJitter = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan CycleInitialDelay = TimeSpan.FromMinutes(1);

    private readonly IZensavexServerAccountService _account;
    private readonly IZensavexServerConnection _connection;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public ZensavexAccountKeeper(
        IZensavexServerAccountService account,
        IZensavexServerConnection connection,
        TimeProvider time,
        ILogger<ZensavexAccountKeeper>? logger = null)
    {
        _account = account;
        _connection = connection;
        _time = time;
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    protected override TimeSpan Interval => CycleInterval;

    protected override TimeSpan MaxJitter => CycleMaxJitter;

    protected override TimeSpan InitialDelay => CycleInitialDelay;

    protected override bool RunImmediately => true;

    protected internal override async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        // Nothing to keep while signed out or while the account file can't be used.
        if (_connection.Standing.SignedIn is null)
        {
            return;
        }

        var check = await _account.RefreshAccountAsync(cancellationToken);
        _logger.LogDebug("Zensavex account check: {Check}", check);
    }
}
