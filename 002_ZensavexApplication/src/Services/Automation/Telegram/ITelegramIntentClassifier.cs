using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Telegram;

// The classifier's one job: name WHICH run a message addresses (or that none does). The route is
// not its to take, so a classifier failure can only ever cost a second bubble, never silently
// divert one.
public interface ITelegramIntentClassifier
{
    /// <summary>
    /// When false, ClassifyAsync should not be relied on; messages fall back to a second bubble,
    /// not a wrong route.
    /// </summary>
    bool IsAvailable { get; }
    Task<TelegramIntent> ClassifyAsync(TelegramIntentRequest request, CancellationToken ct);
}
