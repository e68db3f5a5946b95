using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services;

/// <summary>
/// Confirms a newly recognized Codex status on a background thread, never blocking the
/// idle handlers that are running on the UI thread. The confirmation is persisted as a
/// round-trip UTC timestamp under the settings key codex.statusConfirmedAt. The answer is
/// cached afterwards, so established users never touch the database again.
/// </summary>
public sealed class CodexStatusConfirmation : IDisposable
{
    private const string KeyConfirmed = "codex.statusConfirmedAt";

    private readonly IAgentStatusNotifier _notifier;
    private readonly IServiceScopeFactory _scopes;
    private readonly Func<DateTime> _utcNow;
    private readonly object _gate = new();
    private Task? _pending;
    private bool? _confirmed;

    /// <summary>
    /// Creates the confirmation and subscribes it to status events.
    /// </summary>
    /// <param name="notifier">The status notifier to subscribe to.</param>
    /// <param name="scopes">The service-scope factory.</param>
    public CodexStatusConfirmation(IAgentStatusNotifier notifier, IServiceScopeFactory scopes)
        : this(notifier, scopes, () => DateTime.UtcNow)
    {
    }

    /// <summary>
    /// Internal constructor with an injectable confirmation timestamp source.
    /// </summary>
    internal CodexStatusConfirmation(
        IAgentStatusNotifier notifier,
        IServiceScopeFactory scopes,
        Func<DateTime> utcNow)
    {
        _notifier = notifier;
        _scopes = scopes;
        _utcNow = utcNow;
        // The handler stays subscribed until Dispose, which removes this same delegate.
        _notifier.AgentStatusChanged += OnAgentStatusChanged;
    }

    /// <summary>
    /// Task of the current confirmation attempt; completed when none is pending.
    /// </summary>
    internal Task Pending { get { lock (_gate) return _pending ?? Task.CompletedTask; } }

    /// <summary>
    /// Clears any persisted Codex confirmation timestamp so the next upgrade treats
    /// recognition as unconfirmed. Used by an explicit "re-check every update" setting.
    /// </summary>
    /// <param name="services">The application service provider.</param>
    public static async Task ResetStoredAsync(IServiceProvider services)
    {
        try
        {
            var settings = services.GetService<ISettingsService>();
            if (settings is not null)
            {
                // An empty value clears the stored confirmation; the in-memory cache is reset
                // after the write succeeds.
                await settings.SetAsync(KeyConfirmed, string.Empty).ConfigureAwait(false);
            }
            // If the write throws, Forget is skipped and the cached answer stays as it was.
            services.GetService<CodexStatusConfirmation>()?.Forget();
        }
        catch
        {
            // Settings store unavailable: leave the in-memory state unchanged.
        }
    }

    /// <summary>
    /// Forgets the cached answer so the next status event confirms afresh. Used when the
    /// setting is cleared deliberately, for example by an explicit "re-check" switch.
    /// </summary>
    public void Forget()
    {
        // Setting false rather than null makes the next attempt skip the stored-key check and
        // write a fresh timestamp.
        lock (_gate) _confirmed = false;
    }

    /// <summary>
    /// Unsubscribes from status events.
    /// </summary>
    public void Dispose() => _notifier.AgentStatusChanged -= OnAgentStatusChanged;

    private void OnAgentStatusChanged(object? sender, AgentStatusEvent e)
    {
        if (!string.Equals(e.AgentKind, "codex", StringComparison.Ordinal))
        {
            return;
        }

        lock (_gate)
        {
            // An in-flight attempt or a cached true stops another write, so a burst of codex
            // events yields at most one confirmation at a time.
            if (_confirmed == true || _pending is { IsCompleted: false })
            {
                return;
            }

            // Task.Run moves the settings access off the raising thread, which may be the UI
            // thread.
            _pending = Task.Run(ConfirmAsync);
        }
    }

    private async Task ConfirmAsync()
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null)
            {
                // Without a settings service nothing is cached, so every later codex event tries
                // again.
                return;
            }

            // Established users carry the key from an earlier run; cache that without rewriting.
            bool? known;
            // Null means nothing is known yet; after Forget the value is false, so a stored
            // timestamp is not trusted again.
            lock (_gate) known = _confirmed;
            // A stored key from an earlier run is cached as true without being rewritten.
            if (known is null && AgentChecks.IsConfirmed(await settings.GetAsync(KeyConfirmed).ConfigureAwait(false)))
            {
                lock (_gate) _confirmed = true;
                return;
            }

            // The timestamp uses the round-trip "O" format with invariant culture, so it reads
            // back the same under any locale.
            await settings
                .SetAsync(
                    KeyConfirmed,
                    _utcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture))
                .ConfigureAwait(false);
            lock (_gate) _confirmed = true;
        }
        catch (Exception)
        {
            // Settings store unavailable: stay unconfirmed and ask again on the next status.
        }
    }
}
