using System.Globalization;
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Puts a run's question, status and result into the run's Telegram topic, and reads the
/// answer straight back from its buttons. The topic is opened when a stage first waits or a
/// finisher posts, and <b>closed, never deleted</b>, at a lasting terminal state.
///
/// <para>
/// Posts are at-most-once per dedupe key: a post already recorded as sent is not repeated,
/// and a delivery that was not confirmed earlier is reported as such.
/// </para>
/// </summary>
public sealed partial class TelegramRunConversation : IRunConversation
{
    /// <summary>Leading segment of a question button; the bot's router owns the prefix, the run
    /// service interprets the remainder.</summary>
    public const string QuestionCallbackPrefix = "q:";

    /// <summary>
    /// Limits the displayed label only; the callback carries the index.
    /// </summary>
    const int MaxButtonText = 60;
    /// <summary>
    /// Telegram rejects callback data longer than 64 bytes.
    /// </summary>
    const int MaxCallbackBytes = 64;

    readonly ITelegramChannel _channel;
    readonly ITelegramTopics _topics;
    readonly ITelegramSettings _settings;
    readonly IRunStore? _store;
    readonly TimeProvider _time;
    readonly ILogger _logger;
    readonly Lock _holdsGate = new();
    readonly Dictionary<string, CloseHold> _holds = new(StringComparer.Ordinal);

    public TelegramRunConversation(ITelegramChannel channel, ITelegramTopics topics,
        ITelegramSettings settings, IRunStore? store = null, TimeProvider? time = null,
        ILogger<TelegramRunConversation>? logger = null)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _topics = topics ?? throw new ArgumentNullException(nameof(topics));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _store = store;
        _time = time ?? TimeProvider.System;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<TelegramRunConversation>.Instance;
    }

    /// <summary>The ledger/topic key of a run: its <c>kind:connection:key</c> subject key in
    /// normalised form, so a case-variant spelling <i>is</i> the same subject—else a
    /// run-prefixed key of its own.</summary>
    public static string SubjectKeyOf(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var subject = run.Subject;
        if (subject?.Key is { } key && !string.IsNullOrWhiteSpace(key))
        {
            // Only the kind's first dot segment counts. For example, kind "Order.Line", connection
            // " Main " and key "ab-12" give "order:main:AB-12", the same key as
            // "order:MAIN:Ab-12".
            var kind = subject.Kind.Split('.', 2)[0].Trim().ToLowerInvariant();
            var connection = (subject.Connection ?? "").Trim().ToLowerInvariant();
            // An empty kind becomes "subject", so the key always has three colon-separated parts.
            return $"{(kind.Length == 0 ? "subject" : kind)}:{connection}:{key.Trim().ToUpperInvariant()}";
        }
        // Without a usable subject key each run gets a topic of its own.
        return "run:" + run.Id;
    }

    /// <summary>The topic name for a run—the title the run was started with, after the
    /// subject's key when it has one; without a title the subject's key and title, else the
    /// workflow and the id.</summary>
    public static string TopicNameOf(AutomationRun run, string? title = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        return !string.IsNullOrWhiteSpace(title)
            ? run.Subject?.Key is { Length: > 0 } key
                ? TelegramTopics.TopicName(key, title)
                : TelegramTopics.TopicName(title, null)
            : run.Subject?.Key is { Length: > 0 } key2
                ? TelegramTopics.TopicName(key2.Trim().ToUpperInvariant(), run.Subject.Title)
                : TelegramTopics.TopicName(run.WorkflowId, run.Id);
    }

    /// <summary>The channel key of one post of one run.</summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="dedupeKey"/> is null, empty or whitespace: a dedupe key is authored by the
    /// caller, and an empty one would collapse every post of the run into one.
    /// </exception>
    public static string PostKey(AutomationRun run, string dedupeKey)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(dedupeKey);
        return "run:" + run.Id + ":" + dedupeKey;
    }

    /// <summary>
    /// The inline-button callback for one answer option—<c>q:&lt;runId&gt;:&lt;questionId&gt;:
    /// &lt;index&gt;</c>, carrying the option's <i>index</i> (never its text), or null when it
    /// does not fit Telegram's 64-byte callback limit.
    /// </summary>
    public static string? CallbackData(string runId, string questionId, int index)
    {
        // Bytes, not characters, are counted, so non-ASCII ids reach the 64-byte limit sooner.
        // Invariant formatting keeps the index as plain digits.
        var data = FormattableString.Invariant($"{QuestionCallbackPrefix}{runId}:{questionId}:{index}");
        return Encoding.UTF8.GetByteCount(data) <= MaxCallbackBytes ? data : null;
    }

    /// <summary>Parses <see cref="CallbackData"/> back, with the run id validated.</summary>
    public static bool TryParseCallback(string data, out string runId, out string questionId, out int index)
    {
        // On failure the outs are left as "", "" and -1.
        runId = questionId = "";
        index = -1;
        if (data is null || !data.StartsWith(QuestionCallbackPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        var parts = data[QuestionCallbackPrefix.Length..].Split(':');
        // Exactly three parts are accepted. NumberStyles.None rejects signs, spaces and values
        // beyond int, so a parsed index is never negative.
        if (parts.Length != 3 || !RunIds.IsValidRunId(parts[0]) || parts[1].Length == 0
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out index))
        {
            return false;
        }
        (runId, questionId) = (parts[0], parts[1]);
        return true;
    }

    /// <summary>Whether the conversation is configured enough to communicate.</summary>
    public async Task<bool> IsReadyAsync(CancellationToken ct = default)
        => (await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady;

    /// <summary>
    /// The run's topic as it stands—even when closed: a closed topic still names the subject a
    /// new run would reuse.
    /// </summary>
    public async Task<TelegramTopicLink?> FindTopicAsync(AutomationRun run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        return (await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady
            ? await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>The run's topic, created if needed. Null when the bot is not configured.</summary>
    public async Task<TelegramTopicLink?> EnsureTopicAsync(AutomationRun run, string? title = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        return (await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady
            ? await _topics.EnsureAsync(SubjectKeyOf(run), TopicNameOf(run, title), run.Id, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>Reopens the run's topic after lasting work returns. Null when the bot is not
    /// configured.</summary>
    public async Task<TelegramTopicLink?> ReopenTopicAsync(AutomationRun run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (!(await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady)
        {
            return null;
        }
        var link = await _topics.ReopenAsync(SubjectKeyOf(run), TopicNameOf(run), run.Id, ct).ConfigureAwait(false);
        // A recreated topic is journalled so the run's history shows why its topic changed.
        if (link.Recreated)
        {
            Journal(run, "The run's Telegram topic was gone; Zensavex opened a new one.");
        }
        return link;
    }

    /// <summary>Closes the run's topic, keeping it; null when the bot is not configured.</summary>
    public async Task<TelegramTopicLink?> CloseTopicAsync(AutomationRun run, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        return (await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady
            ? await _topics.CloseAsync(SubjectKeyOf(run), ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Holds the run's topic open across a multi-post interaction, so its close waits for this
    /// instead of being decided while an answer is still in flight. Holds of one run nest; the
    /// topic is released once the last of them is disposed.
    /// </summary>
    internal IDisposable HoldClose(string runId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        using (_holdsGate.EnterScope())
        {
            if (!_holds.TryGetValue(runId, out var hold))
            {
                _holds[runId] = hold = new CloseHold();
            }
            hold.Count++;
            return new HeldClose(this, runId, hold);
        }
    }

    /// <summary>Completes at once when the run's topic is not held, else when its last hold is
    /// released.</summary>
    Task WhenUnheldAsync(string runId)
    {
        using (_holdsGate.EnterScope())
        {
            // A hold taken after the last release creates a fresh CloseHold, so a waiter already
            // handed the old task is not held back by it.
            return _holds.TryGetValue(runId, out var hold) ? hold.Released.Task : Task.CompletedTask;
        }
    }

    void Release(string runId, CloseHold hold)
    {
        using (_holdsGate.EnterScope())
        {
            // Only the hold that brings the count to zero removes the entry; earlier releases just
            // decrement under the lock.
            if (--hold.Count > 0)
            {
                return;
            }
            _holds.Remove(runId);
        }
        // The result is set outside the lock, and Released runs its continuations asynchronously,
        // so a waiting CloseAsync never resumes inline on the thread disposing the hold.
        hold.Released.TrySetResult();
    }

    /// <summary>
    /// One post of one run into its topic, at most once. Answers
    /// <see cref="ConversationPost.NotConfigured"/> with nothing touched when the bot is not
    /// configured, or the recorded delivery without sending again.
    /// </summary>
    public async Task<ConversationPost> PostAsync(AutomationRun run, string html, string dedupeKey,
        bool general = false, TelegramKeyboard? keyboard = null, string? questionId = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(html);
        // Built before the try, so an empty dedupe key throws to the caller instead of becoming a
        // failed post.
        var key = PostKey(run, dedupeKey);
        TelegramTopicLink? topic = null;
        try
        {
            if (!(await _settings.ReadAsync(ct).ConfigureAwait(false)).IsReady)
            {
                return ConversationPost.NotConfigured;
            }
            // A post already recorded as sent under this key is answered from the record and never
            // sent again.
            var existing = _channel.Find(key);
            if (existing is { IsSent: true })
            {
                // General-thread posts report no topic link.
                return new ConversationPost(true, existing.MessageId,
                    general ? null : ToLink(await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false)));
            }
            if (!general)
            {
                topic = await EnsureTopicAsync(run, ct: ct).ConfigureAwait(false);
                // A closed topic is reopened before posting, so a post never lands in a closed
                // topic.
                if (topic is { Closed: true })
                {
                    topic = await ReopenTopicAsync(run, ct).ConfigureAwait(false);
                }
                // Null here means the bot stopped being ready after the check above.
                if (topic is null)
                {
                    return ConversationPost.NotConfigured;
                }
            }
            var (delivery, into) = await SendIntoAsync(run, key, topic, html, keyboard, questionId, general, ct)
                .ConfigureAwait(false);
            // The topic the post actually went into replaces the one ensured above, and is the one
            // reported.
            topic = into;
            return delivery.State switch
            {
                // An earlier delivery was not confirmed: it was sent again once and is not repeated.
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
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException
                                  or IOException or InvalidOperationException or OperationCanceledException)
        {
            _logger.LogWarning("Run {RunId}: a Telegram post failed ({Error})", run.Id, Describe(ex));
            // The topic is still null when the failure came before it was ensured.
            return new ConversationPost(false, null, ToLink(topic), Describe(ex));
        }
    }

    // ----- composing ------------------------------------------------------------------------

    /// <summary>
    /// The question for one open stage: the stage and subject, the prompt, its context and
    /// recommendation, then the option buttons—or the plain reply line when there are none—and
    /// the waiting marker. A habit question goes to the general thread rather than the run's
    /// topic.
    /// </summary>
    public async Task<ConversationPost> AskAsync(AutomationRun run, RunQuestion question, string? stageName,
        string dedupeKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(question);
        var texts = await TextsAsync(ct).ConfigureAwait(false);
        // The buttons the posted message will actually carry (null when a button cannot fit
        // Telegram's 64 bytes), so the waiting marker names what the person can really do.
        var keyboard = Keyboard(run, question);
        var html = QuestionHtml(texts, run, question, stageName, keyboard is not null);
        // Matched case-sensitively: only a Kind of exactly "habit" goes to the general thread.
        return await PostAsync(run, html, dedupeKey, string.Equals(question.Kind, "habit", StringComparison.Ordinal),
                keyboard, question.Id, ct)
            .ConfigureAwait(false);
    }

    /// <summary>A plain note into the run's topic.</summary>
    public async Task<ConversationPost> NotifyAsync(AutomationRun run, string text, string dedupeKey,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        var texts = await TextsAsync(ct).ConfigureAwait(false);
        return await PostAsync(run, texts.Note(text), dedupeKey, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows a resolved question's answer on its own message: the question as sent, without the
    /// waiting marker, with the answer appended and the keyboard dropped. An edit that fails is
    /// logged rather than raised.
    /// </summary>
    public async Task MarkAnsweredAsync(AutomationRun run, RunQuestion question, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(question);
        var answer = question.Answer;
        if (answer is null)
        {
            return;
        }
        try
        {
            var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
            if (!configuration.IsReady)
            {
                return;
            }
            var texts = TelegramConversationTexts.For(configuration.Language);
            var record = _channel.FindQuestion(run.Id, question.Id);
            // A recorded chat id of 0 counts as absent and falls back to the configured chat.
            var chatId = record?.ChatId is { } recordedChat && recordedChat != 0
                ? recordedChat
                : configuration.ChatId!.Value;
            // The recorded post's message id wins over the one stored on the question.
            var messageId = record?.MessageId ?? question.TelegramMessageId;
            if (messageId is not { } id)
            {
                return;
            }
            // The HTML as it was sent (waiting marker intact) is kept on the question's post
            // record, so a repeated resolution of the same question re-marks from that instead
            // of from an earlier answer line.
            var recordedHtml = record?.LastHtml;
            // Without recorded HTML the body is rebuilt with no stage name, so its header shows
            // the question's NodeId.
            var question0 = recordedHtml is not null ? WithoutWaiting(recordedHtml) : QuestionBody(texts, run, question, null);
            // Passing no keyboard drops the answer buttons from the edited message.
            await _channel.EditAsync(chatId, id, question0 + "\n\n" + texts.Answered(answer), null, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException
                                  or InvalidOperationException
                                  || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogInformation("Run {RunId}: question {QuestionId} could not be shown answered in Telegram "
                                   + "({Error})", run.Id, question.Id, Describe(ex));
        }
    }

    /// <summary>
    /// A lasting result into the topic, then the topic closed, keeping it. Waits until the
    /// topic is no longer held. Nothing is posted for a subject-less run with no topic of its
    /// own, and a closed topic whose summary was already sent is left as it is.
    /// </summary>
    public async Task CloseAsync(AutomationRun run, string? summary, string dedupeKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Waits for every hold of the run before anything else, so the close is not decided while
        // an answer exchange is still in flight; cancelling ct abandons only this wait.
        await WhenUnheldAsync(run.Id).WaitAsync(ct).ConfigureAwait(false);
        var configuration = await _settings.ReadAsync(ct).ConfigureAwait(false);
        if (!configuration.IsReady)
        {
            return;
        }
        var topic = await _topics.FindAsync(SubjectKeyOf(run), ct).ConfigureAwait(false);
        // A run without a subject is keyed as run:<id>, so a missing topic here means it never had
        // one of its own.
        if (topic is null && run.Subject is null)
        {
            return;
        }
        // FindAsync by the run's subject key: closed already with its summary sent means there
        // is nothing left to do, even when the run record's topic link was lost.
        if (topic is { Closed: true })
        {
            // A closed topic whose summary is recorded as sent needs nothing more; a closed one
            // without it falls through, and PostAsync reopens it to post before it is closed
            // again.
            var posted = _channel.Find(PostKey(run, dedupeKey));
            if (posted is { IsSent: true })
            {
                return;
            }
        }
        var texts = TelegramConversationTexts.For(configuration.Language);
        // A blank summary posts nothing, but the topic is still closed.
        if (!string.IsNullOrWhiteSpace(summary))
        {
            var post = await PostAsync(run, texts.Summary(summary), dedupeKey, ct: ct).ConfigureAwait(false);
            // A failed summary does not stop the close; PostAsync has already turned delivery
            // failures into an unsent result.
            if (!post.Sent)
            {
                _logger.LogWarning("Run {RunId}: the summary was not posted ({Error}); the topic is closed anyway",
                    run.Id, post.Error);
            }
        }
        try
        {
            await CloseTopicAsync(run, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TelegramApiException or HttpRequestException or TimeoutException
                                  or InvalidOperationException)
        {
            _logger.LogWarning("Run {RunId}: its Telegram topic was not closed ({Error})", run.Id, Describe(ex));
        }
    }

    // ----- subject representations ------------------------------------------------------------

    static string QuestionBody(TelegramConversationTexts texts, AutomationRun run, RunQuestion question,
        string? stageName)
    {
        var body = new StringBuilder();
        body.Append(texts.QuestionHeader(string.IsNullOrWhiteSpace(stageName) ? question.NodeId : stageName,
            run.Subject?.Key));
        body.Append("\n\n").Append(TelegramTexts.Encode(question.Text.Trim()));
        if (!string.IsNullOrWhiteSpace(question.Context))
        {
            body.Append("\n\n").Append(texts.Context(question.Context.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(question.Recommendation))
        {
            body.Append("\n\n").Append(texts.Recommendation(question.Recommendation.Trim()));
        }
        return body.ToString();
    }

    internal static string QuestionHtml(TelegramConversationTexts texts, AutomationRun run, RunQuestion question,
        string? stageName, bool buttons) =>
        QuestionBody(texts, run, question, stageName) + "\n\n"
        + texts.Waiting(buttons, question.AllowFreeText || question.Options.IsEmpty);

    /// <summary>The question's sent HTML with its trailing waiting marker removed; unchanged
    /// when it shows none.</summary>
    static string WithoutWaiting(string html)
    {
        // LastIndexOf cuts only the trailing marker; for example "Body\n\n⏳ …" becomes "Body".
        var at = html.LastIndexOf("\n\n⏳", StringComparison.Ordinal);
        if (at >= 0)
        {
            return html[..at];
        }
        // HTML that is nothing but the marker leaves an empty body.
        return html.StartsWith("⏳", StringComparison.Ordinal) ? "" : html;
    }

    /// <summary>
    /// The inline buttons for a question's options, one per row, or null without options or
    /// when a callback does not fit the 64-byte limit (the question is then posted plain). The
    /// <c>q:&lt;runId&gt;:&lt;questionId&gt;:&lt;index&gt;</c> callback carries the option's
    /// <i>index</i>; a long option is cut for display only.
    /// </summary>
    internal static TelegramKeyboard? Keyboard(AutomationRun run, RunQuestion question)
    {
         var options = question.Options;
         if (options.IsEmpty)
        {
            return null;
        }
        var rows = new List<IReadOnlyList<TelegramButton>>(options.Length);
        for (var index = 0; index < options.Length; index++)
        {
            var data = CallbackData(run.Id, question.Id, index);
            if (data is null)
            {
                // One callback that does not fit drops the whole keyboard, so a question never
                // carries only some of its options. A later index can fail where an earlier one
                // fit, for example 10 after 9.
                return null;
            }
            var label = options[index].Trim();
            if (label.Length > MaxButtonText)
            {
                // Cut to 59 characters plus the ellipsis, at most 60 in all; TrimEnd can make it
                // shorter. The callback keeps the full option index.
                label = label[..(MaxButtonText - 1)].TrimEnd() + "…";
            }
            // A blank option still gets visible button text.
            rows.Add([new TelegramButton(label.Length == 0 ? "—" : label, data)]);
        }
        return new TelegramKeyboard(rows);
    }

    async Task<TelegramConversationTexts> TextsAsync(CancellationToken ct)
    {
        try
        {
            return TelegramConversationTexts.For((await _settings.ReadAsync(ct).ConfigureAwait(false)).Language);
        }
        catch (InvalidOperationException)
        {
            return TelegramConversationTexts.English;
        }
    }

    void Journal(AutomationRun run, string text)
    {
        // Without a store or with an invalid run id nothing is journalled.
        if (_store is null || !RunIds.IsValidRunId(run.Id))
        {
            return;
        }
        _store.AppendJournal(run.Id, new RunJournalEntry(_time.GetUtcNow(), "telegram", text));
    }

    static RunTelegramLink? ToLink(TelegramTopicLink? topic) =>
        topic is null ? null : new RunTelegramLink(topic.ChatId, topic.ThreadId, topic.Url, topic.Closed);

    static string Describe(Exception ex) => ex switch
    {
        TelegramApiException api => api.Message,
        HttpRequestException http => $"Telegram is unreachable ({http.HttpRequestError})",
        TimeoutException => "Telegram did not answer in time",
        CredentialStoreException => "The bot token could not be read from the keychain",
        OperationCanceledException => "Telegram did not answer in time",
        _ => ex.Message
    };

    /// <summary>
    /// One run's topic held against closing. <see cref="Released"/> completes once the last hold
    /// releases.
    /// </summary>
    sealed class CloseHold
    {
        public TaskCompletionSource Released { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Count;
    }

    sealed class HeldClose(TelegramRunConversation owner, string runId, CloseHold hold) : IDisposable
    {
        int _disposed;

        public void Dispose()
        {
            // A second Dispose of the same handle is ignored, so one handle never releases another
            // holder's count.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Release(runId, hold);
            }
        }
    }
}
