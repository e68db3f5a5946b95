using System.Globalization;
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// All Telegram participation in a run's conversation. One forum topic per SUBJECT: a run's conversation is its subject's, so
/// re-running a card posts into the topic that card already has.
///
/// Posts are idempotent by a stable <see cref="PostKey"/>. Text questions with choices get callback buttons; a reply to the
/// question's own message is the other path.
///
/// Telegram problems reach the RUN only as notes in its journal — never as an inbox notification about an error.
/// </summary>
public sealed partial class TelegramRunConversation : IRunConversation
{
    /// <inheritdoc />
    public async Task ReopenAsync(AutomationRun run, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        if (!configuration.IsReady)
            return;
        var topic = await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false);
        // A run that opened no topic has nothing to reopen; the next post makes a fresh one.
        if (topic is null)
            return;
        try
        {
            await ReopenTopicAsync(run, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException or InvalidOperationException)
        {
            // Cosmetic; the next post asks Telegram again and falls back to a fresh topic on its own.
            _logger.LogInformation("Run {RunId}: its topic could not be reopened ({Error})", run.Id, Describe(ex));
        }
    }

    private async Task<(TelegramDelivery Delivery, TelegramTopicLink? Topic)> SendIntoAsync(AutomationRun run, string key,
        TelegramTopicLink? topic, string html, TelegramKeyboard? keyboard, string? questionId, bool general, CancellationToken ct)
    {
        // A subject post needs a topic. Without one it is reported as not configured, not as
        // failed.
        if (!general && topic is null)
            return (new TelegramDelivery(TelegramDeliveryState.NotConfigured, 0, null, []), null);
        // General posts go to the group's general thread; the channel sends into the configured group.
        var post = new TelegramPost(key, general ? null : topic!.ThreadId, html, keyboard, null, run.Id, questionId);
        return (await _channel.SendAsync(post, ct).ConfigureAwait(false), general ? null : topic);
    }
}
