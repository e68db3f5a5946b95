namespace Zensavex.Application.Services.Automation.Telegram;

// Where the bot's update polling currently stands.
public enum TelegramPollerState
{
    /// <summary>
    /// States the settings page can show.
    /// </summary>
    NotRunning,
    NotConfigured,
    Starting,
    WaitingForGroup,
    Polling,
    RefusedWebhook,
    /// <summary>
    /// Unauthorized, Conflict and RateLimited stop polling until the cause is cleared.
    /// </summary>
    Unauthorized,
    Conflict,
    Offline,
    RateLimited,
}
