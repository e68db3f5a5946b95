namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// One forum topic in a workflow supergroup — the Telegram projection of a workflow subject. Chat
/// and thread ids are the delivery address.
/// </summary>
public sealed record TelegramTopicLink(
    long ChatId,
    int ThreadId,
    string SubjectKey,
    string RunId,
    string Name,
    bool Closed,
    string Url,
    DateTimeOffset CreatedAt,
    bool Recreated = false);
