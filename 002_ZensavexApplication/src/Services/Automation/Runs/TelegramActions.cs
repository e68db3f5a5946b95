using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Bits shared by the Telegram actions.
/// </summary>
internal static class TelegramActions
{
    /// <summary>The failure an action reports while no bot is set up for it.</summary>
    public const string NotSetUp = "No Telegram bot is set up for workflow runs: connect one in Settings › Automation › Telegram.";

    /// <summary>A run's topic, as action output.</summary>
    public static RunValue TopicOutput(TelegramTopicLink topic) =>
        RunValue.Map(
            ("chatId", RunValue.Of(topic.ChatId)),
            ("topicId", RunValue.Of(topic.ThreadId)),
            ("url", RunValue.Of(topic.Url)),
            ("name", RunValue.Of(topic.Name)),
            ("closed", RunValue.Of(topic.Closed)));
}
