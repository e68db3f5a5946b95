using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// The bot's update loop: while a bot is connected it long-polls getUpdates, lets the setup inbox see the
/// /start of a group or user, and hands every update of the chosen group to the router
/// (<see cref="ITelegramUpdateHandler"/>) once — the offset and the handled ids are kept in
/// <see cref="TelegramStateStore"/>, so a restart neither loses nor repeats one. What the loop is doing is
/// published on <see cref="TelegramPollerStatusBoard"/> for the setup page. A bot that delivers to a webhook is
/// refused, never changed.
/// </summary>
public sealed class TelegramUpdatePoller : BackgroundService
{
    /// <summary>How long one getUpdates call waits at Telegram for something to arrive.</summary>
    internal const int LongPollSeconds = 25;

    /// <summary>How often the settings are read again while no bot is connected or the loop is refused.</summary>
    internal static readonly TimeSpan IdleRecheck = TimeSpan.FromSeconds(5);

    /// <summary>The wait after a network failure; it doubles up to <see cref="MaxBackoff"/>.</summary>
    internal static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(2);

    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(2);

    private readonly ITelegramBotApi _api;
    private readonly ITelegramSettings _settings;
    private readonly TelegramSetupInbox _setup;
    private readonly TelegramPollerStatusBoard _status;
    private readonly TelegramStateStore _state;
    private readonly ITelegramUpdateHandler _handler;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _wake = new(0, 1);

    public TelegramUpdatePoller(
        ITelegramBotApi api,
        ITelegramSettings settings,
        TelegramSetupInbox setup,
        TelegramPollerStatusBoard status,
        TelegramStateStore state,
        ITelegramUpdateHandler handler,
        TimeProvider? time = null,
        ILogger<TelegramUpdatePoller>? logger = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _setup = setup ?? throw new ArgumentNullException(nameof(setup));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger<TelegramUpdatePoller>.Instance;
        // A connection made or changed in the settings is picked up at once rather than at the next recheck.
        _settings.Changed += (_, _) => Wake();
    }

    /// <summary>Ends the current wait, so a changed connection is read now.</summary>
    public void Wake()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already woken.
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var backoff = FirstBackoff;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan? wait;
                try
                {
                    wait = await PollOnceAsync(stoppingToken).ConfigureAwait(false);
                    backoff = FirstBackoff;
                }
                catch (TelegramApiException ex) when (ex.ErrorCode == 401)
                {
                    Set(TelegramPollerState.Unauthorized, TelegramConnectionService.RejectedToken);
                    wait = IdleRecheck;
                }
                catch (TelegramApiException ex) when (ex.ErrorCode == 409)
                {
                    // Another program polls this bot.
                    Set(TelegramPollerState.Conflict, ex.Description);
                    wait = IdleRecheck;
                }
                catch (TelegramApiException ex) when (ex.ErrorCode == 429)
                {
                    wait = ex.RetryAfter ?? backoff;
                    Set(TelegramPollerState.RateLimited, ex.Description, _time.GetUtcNow() + wait);
                }
                catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TelegramApiException
                                           || ex is TaskCanceledException && !stoppingToken.IsCancellationRequested)
                {
                    _logger.LogInformation(ex, "Telegram could not be reached; trying again in {Wait}", backoff);
                    wait = backoff;
                    Set(TelegramPollerState.Offline, ex.Message, _time.GetUtcNow() + wait);
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
                }

                if (wait is { } pause)
                {
                    await _wake.WaitAsync(pause, stoppingToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // stopping
        }
        finally
        {
            _status.Set(TelegramPollerStatus.NotRunning);
        }
    }

    /// <summary>
    /// One round: reads the connection, asks Telegram for what came since the last round and hands it on.
    /// Returns how long to wait before the next round (null: ask again at once).
    /// </summary>
    internal async Task<TimeSpan?> PollOnceAsync(CancellationToken ct)
    {
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        var token = configuration.HasBot ? await _settings.ReadTokenAsync(ct).ConfigureAwait(false) : null;
        if (token is null)
        {
            Set(TelegramPollerState.NotConfigured, "");
            return IdleRecheck;
        }

        if (_status.Current.State is TelegramPollerState.NotRunning or TelegramPollerState.NotConfigured
            or TelegramPollerState.RefusedWebhook or TelegramPollerState.Unauthorized)
        {
            Set(TelegramPollerState.Starting, "");
            var webhook = await _api.GetWebhookInfoAsync(token, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(webhook.Url))
            {
                var host = Uri.TryCreate(webhook.Url, UriKind.Absolute, out var url) ? url.Host : null;
                Set(TelegramPollerState.RefusedWebhook, TelegramConnectionService.WebhookRefusal(host));
                return IdleRecheck;
            }
        }

        Set(configuration.ChatId is null ? TelegramPollerState.WaitingForGroup : TelegramPollerState.Polling, "");

        var state = _state.Read(configuration.BotId ?? 0);
        var updates = await _api.GetUpdatesAsync(token, state.OffsetToAsk(_time.GetUtcNow()), LongPollSeconds, ct)
            .ConfigureAwait(false);
        // The long poll outlasts a change made while it waited (a group chosen, a user allowed): the updates it brought
        // are read against the connection as it is now.
        configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        foreach (var update in updates.OrderBy(u => u.UpdateId))
        {
            if (!state.IsDone(update.UpdateId))
            {
                _setup.Observe(update, configuration);
                if (configuration.IsReady)
                {
                    try
                    {
                        await _handler.HandleAsync(update, configuration, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // One update that cannot be handled does not hold up the ones after it.
                        _logger.LogWarning(ex, "Telegram update {UpdateId} could not be handled", update.UpdateId);
                    }
                }
            }

            state = state.After(update.UpdateId, _time.GetUtcNow());
            _state.Save(state);
        }

        return null;
    }

    public override void Dispose()
    {
        base.Dispose();
        _wake.Dispose();
    }

    private void Set(TelegramPollerState state, string detail, DateTimeOffset? retryAt = null) =>
        _status.Set(new TelegramPollerStatus(state, detail, _time.GetUtcNow(), retryAt));
}
