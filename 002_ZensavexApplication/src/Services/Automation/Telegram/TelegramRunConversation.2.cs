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
public sealed class TelegramRunConversation : IRunConversation
{
    /// <summary>Callback prefix of a question button; the run, its question and the option index follow.</summary>
    public const string QuestionCallbackPrefix = "q:";

    /// <summary>Butttons are short; longer options are cut and signed, never silently.</summary>
    private const int MaxButtonText = 60;

    /// <summary>Telegram's callback data ceiling.</summary>
    private const int MaxCallbackBytes = 64;

    private readonly ITelegramChannel _channel;
    private readonly ITelegramTopics _topics;
    private readonly ITelegramSettings _settings;
    private readonly IRunStore _store;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public TelegramRunConversation(ITelegramChannel channel, ITelegramTopics topics, ITelegramSettings settings,
        IRunStore? store = null, TimeProvider? time = null, ILogger<TelegramRunConversation>? logger = null)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _topics = topics ?? throw new ArgumentNullException(nameof(topics));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _store = store!;
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger<TelegramRunConversation>.Instance;
    }

    /// <summary>The forum topic a run's conversation lives in: the run's subject, so runs about one card share a topic.</summary>
    public static string SubjectKeyOf(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var subject = run.Subject;
        if (subject?.Key is { } key && !string.IsNullOrWhiteSpace(key))
        {
            // Only the part of Kind before the first dot is kept, and the connection and key are
            // normalised. For example, Kind "Jira.Issue", Connection " Work " and Key "abc-1" give
            // "jira:work:ABC-1", the same topic whatever their casing or spacing.
            var kind = subject.Kind.Split('.', 2)[0].Trim().ToLowerInvariant();
            var connection = (subject.Connection ?? "").Trim().ToLowerInvariant();
            // An empty kind becomes "subject" so the key never starts with a bare colon.
            return $"{(kind.Length == 0 ? "subject" : kind)}:{connection}:{key!.Trim().ToUpperInvariant()}";
        }
        // A run without a subject key gets a topic of its own, keyed by its id.
        return $"run:{run.Id}";
    }

    /// <summary>The topic name for a run: its subject's key and title, else a label built from the workflow and the run.</summary>
    public static string TopicNameOf(AutomationRun run, string? title = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (!string.IsNullOrWhiteSpace(title))
            return run.Subject?.Key is { Length: > 0 } key
                ? TelegramTopics.TopicName(key, title)
                : TelegramTopics.TopicName(title, null);
        // Without a title, the key is upper-cased for the name the same way it is for the subject
        // key.
        return run.Subject?.Key is { Length: > 0 } k
            ? TelegramTopics.TopicName(k.Trim().ToUpperInvariant(), run.Subject.Title)
            : TelegramTopics.TopicName(run.WorkflowId, run.Id);
    }

    /// <summary>The stable key of a post of <paramref name="dedupeKey"/> for exactly this run.</summary>
    public static string PostKey(AutomationRun run, string dedupeKey)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(dedupeKey);
        return $"run:{run.Id}:{dedupeKey}";
    }

    /// <summary>The callback data of one question option, or null when it cannot fit Telegram's 64 bytes.</summary>
    public static string? CallbackData(string runId, string questionId, int index)
    {
        var data = FormattableString.Invariant($"{QuestionCallbackPrefix}{runId}:{questionId}:{index}");
        // The limit is in UTF-8 bytes, not characters, so non-ASCII run or question ids use up the
        // 64 bytes faster.
        return Encoding.UTF8.GetByteCount(data) <= MaxCallbackBytes ? data : null;
    }

    /// <summary>Reads back a callback data built by <see cref="CallbackData"/>.</summary>
    public static bool TryParseCallback(string? data, out string runId, out string questionId, out int index)
    {
        // The out values are set before any return, so a failed parse leaves empty ids and index
        // -1.
        runId = questionId = "";
        index = -1;
        if (data is null || !data.StartsWith(QuestionCallbackPrefix, StringComparison.Ordinal))
            return false;
        var parts = data[QuestionCallbackPrefix.Length..].Split(':');
        // Splitting on ':' means a question id that contains a colon yields more than three parts
        // and is rejected. NumberStyles.None also rejects signs and whitespace in the index.
        if (parts.Length != 3 || !RunIds.IsValidRunId(parts[0]) || parts[1].Length == 0
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out index))
            return false;
        runId = parts[0];
        questionId = parts[1];
        return true;
    }

    /// <inheritdoc />
    public async Task<bool> IsReadyAsync(CancellationToken ct = default) =>
        (await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady;

    /// <inheritdoc />
    public async Task<TelegramTopicLink?> FindTopicAsync(AutomationRun run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        // When the settings are not ready, null is returned without asking the topics service.
        return configuration.IsReady ? await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false) : null;
    }

    /// <inheritdoc />
    public async Task<TelegramTopicLink?> EnsureTopicAsync(AutomationRun run, string? title = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        return configuration.IsReady
            ? await _topics.EnsureAsync(SubjectKeyOf(run), TopicNameOf(run, title), run.Id, ct).ConfigureAwait(false)
            : null;
    }

    /// <inheritdoc />
    public async Task<TelegramTopicLink?> ReopenTopicAsync(AutomationRun run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        if (!configuration.IsReady)
            return null;
        var topic = await _topics.ReopenAsync(SubjectKeyOf(run), TopicNameOf(run), run.Id, ct).ConfigureAwait(false);
        // Only a recreated topic is journaled. Reopening an existing topic leaves no note.
        if (topic.Recreated)
            Journal(run, "The run's Telegram topic was gone; Zensavex opened a new one.");
        return topic;
    }

    /// <inheritdoc />
    public async Task<TelegramTopicLink?> CloseTopicAsync(AutomationRun run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        return configuration.IsReady
            ? await _topics.CloseAsync(SubjectKeyOf(run), ct).ConfigureAwait(false)
            : null;
    }

    /// <inheritdoc />
    public async Task<ConversationPost> PostAsync(AutomationRun run, string html, string dedupeKey,
        bool general = false, TelegramKeyboard? keyboard = null, string? questionId = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(html);
        // The key is built outside the try, so a blank dedupeKey throws to the caller instead of
        // becoming a failed post.
        var key = PostKey(run, dedupeKey);
        TelegramTopicLink? topic = null;
        try
        {
            // When the settings are not ready, the post is reported as not configured without
            // touching the channel.
            if (!(await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady)
                return ConversationPost.NotConfigured;
            var recorded = _channel.Find(key);
            // Only a post marked sent short-circuits. A recorded but unsent post goes on to
            // SendIntoAsync.
            if (recorded is { IsSent: true })
            {
                // Already posted (possibly before zensavex was restarted). Return it as it was — re-sending would duplicate
                // a message the chef may have already answered through.
                var existing = general ? null : await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false);
                return new ConversationPost(true, recorded.MessageId, ToLink(existing));
            }
            if (!general)
            {
                topic = await EnsureTopicAsync(run, ct: ct).ConfigureAwait(false);
                // An answered topic closes itself; the next post reopens it before writing into it.
                if (topic is { Closed: true })
                    topic = await ReopenTopicAsync(run, ct).ConfigureAwait(false);
                if (topic is null)
                    return ConversationPost.NotConfigured;
            }
            var (delivery, into) = await SendIntoAsync(run, key, topic, html, keyboard, questionId, general, ct).ConfigureAwait(false);
            topic = into;
            return delivery.State switch
            {
                TelegramDeliveryState.Unknown => new ConversationPost(false, delivery.MessageId, ToLink(topic),
                    "Telegram did not confirm this post earlier; it was sent again once and is not repeated."),
                TelegramDeliveryState.NotConfigured => ConversationPost.NotConfigured,
                _ => new ConversationPost(true, delivery.MessageId, ToLink(topic))
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException or IOException
            or InvalidOperationException or OperationCanceledException)
        {
            // A problem with Telegram is data, not an error: the caller gets it with the post.
            _logger.LogWarning("Run {RunId}: a Telegram post failed ({Error})", run.Id, Describe(ex));
            // The topic may still be null here when the failure came before it was resolved. The
            // link is then null.
            return new ConversationPost(false, null, ToLink(topic), Describe(ex));
        }
    }

    /// <inheritdoc />
    public async Task<ConversationPost> AskAsync(AutomationRun run, RunQuestion question, string? stageName, string dedupeKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(question);
        var texts = await TextsAsync(ct).ConfigureAwait(false);
        var keyboard = Keyboard(run, question);
        var html = QuestionHtml(texts, run, question, stageName, keyboard is not null);
        // A habit nudge goes to the general thread, not into the subject's topic.
        var quiet = string.Equals(question.Kind, "habit", StringComparison.Ordinal);
        return await PostAsync(run, html, dedupeKey, general: quiet, keyboard: keyboard, questionId: question.Id, ct: ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ConversationPost> NotifyAsync(AutomationRun run, string text, string dedupeKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        var texts = await TextsAsync(ct).ConfigureAwait(false);
        return await PostAsync(run, texts.Note(text), dedupeKey, general: false, ct: ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task MarkAnsweredAsync(AutomationRun run, RunQuestion question, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(question);
        // An unanswered question has nothing to show, so no edit is made.
        if (question.Answer is not { } answer)
            return;
        try
        {
            var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
            if (!configuration.IsReady)
                return;
            var texts = TelegramConversationTexts.For(configuration.Language);
            var recorded = _channel.FindQuestion(run.Id, question.Id);
            // The recorded chat is used unless it is missing or 0. Otherwise the configured chat
            // is used, which a ready configuration is relied on to carry.
            var chat = recorded?.ChatId is { } c && c != 0 ? c : configuration.ChatId!.Value;
            // Without a message id from either the record or the question there is nothing to
            // edit.
            if ((recorded?.MessageId ?? question.TelegramMessageId) is not { } message)
                return;
            // The recorded HTML is preferred so the edit keeps what was actually posted, minus its
            // waiting line. A rebuilt body has no stage name.
            var body = recorded?.LastHtml is { } last ? WithoutWaiting(last) : QuestionBody(texts, run, question, null);
            // Passing a null keyboard removes the buttons, so an answered question cannot be
            // answered again by button.
            await _channel.EditAsync(chat, message, body + "\n\n" + texts.Answered(answer), keyboard: null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException or InvalidOperationException ||
            (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Cosmetic; the message will say "waiting" until the chef looks, and that is no harm.
            _logger.LogInformation("Run {RunId}: question {QuestionId} could not be shown answered in Telegram ({Error})",
                run.Id, question.Id, Describe(ex));
        }
    }

    /// <inheritdoc />
    public async Task CloseAsync(AutomationRun run, string? summary, string dedupeKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        if (!configuration.IsReady)
            return;
        // A run without a subject that never opened a topic has nothing to close — make no topic just to close it.
        var topic = await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false);
        // A subject run with no topic yet still goes on: posting the summary creates the topic
        // that is then closed.
        if (topic is null && run.Subject is null)
            return;
        // A closed topic whose summary was already sent is left alone. Posting again would reopen
        // it only to close it again.
        if (topic is { Closed: true })
        {
            var post = _channel.Find(PostKey(run, dedupeKey));
            if (post is { IsSent: true })
                return;
        }
        var texts = TelegramConversationTexts.For(configuration.Language);
        if (!string.IsNullOrWhiteSpace(summary))
        {
            // The summary goes through PostAsync with the caller's dedupe key, so repeated closes
            // post it once.
            var posted = await PostAsync(run, texts.Summary(summary!), dedupeKey, general: false, ct: ct).ConfigureAwait(false);
            // A lost summary is not worth losing the rest for: the topic gets its closing mark regardless.
            if (!posted.Sent)
                _logger.LogWarning("Run {RunId}: the summary was not posted ({Error}); the topic is closed anyway", run.Id, posted.Error);
        }
        try
        {
            // CloseTopicAsync rechecks the settings, so a configuration that stopped being ready
            // in the meantime simply skips the close.
            await CloseTopicAsync(run, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException or InvalidOperationException)
        {
            // The chef may have deleted the topic: the log says so, and the next post makes a fresh one.
            _logger.LogWarning("Run {RunId}: its Telegram topic was not closed ({Error})", run.Id, Describe(ex));
        }
    }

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

    /// <summary>A question post: reference · question · context · recommendation, followed by the state line.</summary>
    internal static string QuestionHtml(TelegramConversationTexts texts, AutomationRun run, RunQuestion question,
        string? stageName, bool buttons) =>
        QuestionBody(texts, run, question, stageName) + "\n\n" + texts.Waiting(buttons, question.AllowFreeText || question.Options.IsEmpty);

    private static string QuestionBody(TelegramConversationTexts texts, AutomationRun run, RunQuestion question, string? stageName)
    {
        var sb = new StringBuilder();
        sb.Append(texts.QuestionHeader(string.IsNullOrWhiteSpace(stageName) ? question.NodeId : stageName!, run.Subject?.Key));
        sb.Append("\n\n").Append(TelegramTexts.Encode(question.Text.Trim()));
        if (!string.IsNullOrWhiteSpace(question.Context))
            sb.Append("\n\n").Append(texts.Context(question.Context!.Trim()));
        if (!string.IsNullOrWhiteSpace(question.Recommendation))
            sb.Append("\n\n").Append(texts.Recommendation(question.Recommendation!.Trim()));
        return sb.ToString();
    }

    private static string WithoutWaiting(string html)
    {
        // The last waiting line is taken, so a waiting sign inside the question text earlier on is
        // kept. HTML that is only a waiting line becomes empty.
        var marker = html.LastIndexOf("\n\n⏳", StringComparison.Ordinal);
        return marker < 0 ? (html.StartsWith("⏳", StringComparison.Ordinal) ? "" : html) : html[..marker];
    }

    /// <summary>The callback keyboard of a question, or null when its options cannot all be signed (then it is a reply thread).</summary>
    internal static TelegramKeyboard? Keyboard(AutomationRun run, RunQuestion question)
    {
        if (question.Options.IsEmpty)
            return null;
        var rows = new List<IReadOnlyList<TelegramButton>>(question.Options.Length);
        for (var i = 0; i < question.Options.Length; i++)
        {
            var data = CallbackData(run.Id, question.Id, i);
            // One option that cannot fit its callback data drops the whole keyboard. The question
            // is then answered by replying to it.
            if (data is null)
                return null;
            var label = question.Options[i].Trim();
            if (label.Length > MaxButtonText)
                label = label[..59].TrimEnd() + "…";
            // A blank option still gets a visible label.
            rows.Add([new TelegramButton(label.Length == 0 ? "—" : label, data)]);
        }
        return new TelegramKeyboard(rows);
    }

    private async Task<(TelegramDelivery Delivery, TelegramTopicLink? Topic)> SendIntoAsync(AutomationRun run, string key,
        TelegramTopicLink? topic, string html, TelegramKeyboard? keyboard, string? questionId, bool general, CancellationToken ct)
    {
        TelegramDelivery delivery;
        if (general)
            return (await _channel.SendGeneralAsync(key, html, keyboard, ct).ConfigureAwait(false), null);
        // A subject post needs a topic. Without one it is reported as not configured, not as
        // failed.
        if (topic is null)
            return (new TelegramDelivery(TelegramDeliveryState.NotConfigured, null, null), null);
        var chat = topic.ChatId;
        var thread = topic.ThreadId;
        var post = new TelegramPost(key, run.Id, questionId, chat, thread, html, keyboard);

        // The post is sent through the pending path with its key, so the channel can tell a repeat
        // from a new post.
        delivery = await _channel.SendPendingAsync(post, ct).ConfigureAwait(false);
        // Only a Failed delivery is looked at further. Unknown, NotConfigured and success go back
        // as they are, so an unconfirmed send is never retried here.
        if (delivery.Succeeded || delivery.State != TelegramDeliveryState.Failed)
            return (delivery, topic);
        // Other failures are reported unchanged. Only a lost topic gets a second attempt.
        if (!TelegramTopics.IsTopicLost(delivery.Error))
            return (delivery, topic);

        // The chef deleted the topic. Make a fresh one and post there once more — the post has not reached the chat, so
        // there is nothing to duplicate.
        var reopened = await _topics.ReopenAsync(SubjectKeyOf(run), TopicNameOf(run), run.Id, ct).ConfigureAwait(false);
        // This is journaled in addition to whatever ReopenAsync reports, because this path calls
        // the topics service directly and not ReopenTopicAsync.
        Journal(run, "The run's Telegram topic was gone; Zensavex opened a new one.");
        // The second send keeps the same post key and only moves chat and thread, so the channel
        // still records one post for this key.
        return (await _channel.SendPendingAsync(post with { ChatId = reopened.ChatId, ThreadId = reopened.ThreadId }, ct).ConfigureAwait(false), reopened);
    }

    private async Task<TelegramConversationTexts> TextsAsync(CancellationToken ct)
    {
        try
        {
            // The language follows the settings. A read failure other than
            // InvalidOperationException propagates to the caller.
            return TelegramConversationTexts.For((await _settings.ReadAsync(ct).ConfigureAwait(false)).Language);
        }
        catch (InvalidOperationException)
        {
            // The settings could not be read: texts follow the old default; the post that follows is rejected the same way.
            return TelegramConversationTexts.Russian;
        }
    }

    private void Journal(AutomationRun run, string text)
    {
        // Without a store (a library host, tests) Telegram is an observer the host does not record — never an error.
        if (_store is null || !RunIds.IsValidRunId(run.Id))
            return;
        // The journal time comes from the injected TimeProvider, so tests can fix it.
        _store.AppendJournal(run.Id, new RunJournalEntry(_time.GetUtcNow(), "telegram", text));
    }

    private static RunTelegramLink? ToLink(TelegramTopicLink? topic) =>
        topic is null ? null : new RunTelegramLink(topic.ChatId, topic.ThreadId, topic.Url, topic.Closed);

    private static string Describe(Exception ex) => ex switch
    {
        TelegramApiException t => t.Message,
        HttpRequestException h => $"Telegram is unreachable ({h.HttpRequestError})",
        TimeoutException => "Telegram did not answer in time",
        CredentialStoreException => "The bot token could not be read from the keychain",
        OperationCanceledException => "Telegram did not answer in time",
        _ => ex.Message
    };
}
