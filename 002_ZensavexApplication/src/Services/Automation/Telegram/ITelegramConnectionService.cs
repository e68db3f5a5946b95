using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// What the settings page drives: view, connect, group, users, test and disconnect.
/// </summary>
public interface ITelegramConnectionService
{
    // Raised after any change to the connection that the app's own polling must notice.
    // Payload null by convention.
    event EventHandler? Changed;

    /// <summary>
    /// The current setup for the page.
    /// </summary>
    Task<TelegramSetupView> GetViewAsync(CancellationToken cancellationToken = default);
    Task<TelegramConnectResult> ConnectAsync(string token,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Return strings are outcomes for the page to show.
    /// </summary>
    Task<string> UseGroupAsync(long chatId, CancellationToken cancellationToken = default);
    Task<string> SetAllowedUsersAsync(IReadOnlyCollection<long> userIds,
        CancellationToken cancellationToken = default);
    Task<string> SendTestMessageAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the connection; Changed tells the poller to notice.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
