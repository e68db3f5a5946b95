/*
 * Supplies the shared not-set-up error text and the topic output map used by the Telegram run
 * actions, so they report one message and the same keys.
 */
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>Output contract shared by the Telegram run actions.</summary>
internal static class TelegramActions
{
    /// <summary>
    /// Used as the exception message when the conversation reports no usable bot.
    /// </summary>
    public const string NotSetUp =
        "No Telegram bot is set up for workflow runs: connect one in Settings › Integrations › Telegram.";

    /// <summary>
    /// The link's ThreadId is exposed under the key "topicId".
    /// </summary>
    public static RunValue TopicOutput(TelegramTopicLink topic) => RunValue.Map(
        ("chatId", RunValue.Of(topic.ChatId)),
        ("topicId", RunValue.Of(topic.ThreadId)),
        ("url", RunValue.Of(topic.Url)),
        ("name", RunValue.Of(topic.Name)),
        ("closed", RunValue.Of(topic.Closed)));
}
