namespace Zensavex.Application.Services.Automation.Telegram;

// Event names the Telegram channel publishes onto the internal event bus.
public static class TelegramEvents
{
    /// <summary>
    /// Bus event names; subscribers match them as written.
    /// </summary>
    public const string Reply = "telegram.reply";
    public const string Message = "telegram.message";
}
