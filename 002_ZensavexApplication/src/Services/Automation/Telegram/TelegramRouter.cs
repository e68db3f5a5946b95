using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
///     The engine's half of the Telegram conversation. A message in a run's topic or a button press is an answer to
///     that run's open question or an instruction to the run. In the General topic a message is a reply to a question,
///     a help, start or status command, or a request in the user's own words that the classifier reads.
///     <para>
///         Each update is handled once: a finished update is marked done under its own scope, and each reply is sent
///         under a scope of its own.
///     </para>
/// </summary>
public sealed class TelegramRouter(
    ITelegramChannel channel,
    ITelegramTopics topics,
    TelegramRunConversation conversation,
    IRunStore store,
    IAutomationPaths paths,
    IRunInbox? inbox = null,
    IAutomationIngress? ingress = null,
    ITelegramIntentClassifier? classifier = null,
    ISpeechTranscriber? transcriber = null,
    TimeProvider? time = null,
    ILogger<TelegramRouter>? logger = null) : ITelegramUpdateHandler
{
    /// <summary>How long a clarifying conversation or an unanswered choice is remembered.</summary>
    public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Prefix of a button asking which open question a free Telegram message answers.</summary>
    public const string PickCallbackPrefix = "pk:";

    /// <summary>The most a voice message may weigh, checked against the file's stated size before it is downloaded.</summary>
    public const long MaxVoiceBytes = 20 * 1024 * 1024;

    /// <summary>How many clarifying conversations and pending choices are remembered at most.</summary>
    private const int MaxPending = 50;
    private const int MaxPendingMessages = 6;

    /// <summary>The most questions a choice offers as buttons.</summary>
    private const int MaxPickButtons = 8;
    private const int MaxStatusLines = 15;

    private readonly ITelegramChannel _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    private readonly ITelegramTopics _topics = topics ?? throw new ArgumentNullException(nameof(topics));
    private readonly TelegramRunConversation _conversation = conversation ?? throw new ArgumentNullException(nameof(conversation));
    private readonly IRunStore _store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IAutomationPaths _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    private readonly IRunInbox? _inbox = inbox;
    private readonly IAutomationIngress? _ingress = ingress;
    private readonly ITelegramIntentClassifier? _classifier = classifier;
    private readonly ISpeechTranscriber? _transcriber = transcriber;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly ILogger _logger = logger ?? NullLogger<TelegramRouter>.Instance;
    private readonly Lock _gate = new();
    private readonly Dictionary<long, PendingIntent> _clarifying = [];
    private readonly Dictionary<string, PendingPick> _picks = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public async Task HandleAsync(TelegramUpdate update, TelegramConfiguration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(configuration);
        if (!configuration.IsReady || configuration.ChatId is not { } chatId)
        {
            return;
        }

        // The scope carries the bot's username and the update id, so two bots in one group never
        // share a scope; it also names the first reply, which ReplyAsync sends under this same
        // scope.
        var scope = string.Create(CultureInfo.InvariantCulture, $"u:{configuration.BotUsername}:{update.UpdateId}");
        var post = _channel.Find(scope);
        // A finished update is skipped whole, so a redelivered update neither answers nor hands
        // anything to a run twice.
        if (post is { State: "done" })
        {
            return;
        }

        var context = new UpdateContext(update, configuration, chatId, scope, TelegramConversationTexts.For(configuration.Language));

        if (update.Callback is { } callback)
        {
            // A refused button press is still answered, so the user's client stops waiting on it;
            // the update is not marked done.
            if (callback.ChatId != chatId || !configuration.IsAllowed(callback.FromId))
            {
                _logger.LogInformation("A Telegram button press from outside the group or from a user not allowed was refused");
                await _channel
                   .AnswerButtonAsync(callback.Id, context.Texts.ButtonNotAllowed, cancellationToken)
                   .ConfigureAwait(false);
                return;
            }

            await OnButtonAsync(context, callback, cancellationToken).ConfigureAwait(false);
        }
        else if (update.Message is { } message)
        {
            // Messages from bots are dropped too, so the bot never answers its own posts.
            if (message.ChatId != chatId || message.FromIsBot || !configuration.IsAllowed(message.FromId))
            {
                _logger.LogDebug("A Telegram message from outside the group or from a user not allowed was dropped");
                return;
            }

            await OnMessageAsync(context, message, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // An update with neither a button press nor a message is left unmarked, so it is
            // looked at again if delivered again.
            return;
        }

        // Marked done only after the handler returns; if it throws, the update stays open and a
        // redelivery runs it again, where the per-reply scopes and the ":instructed" mark keep
        // repeats from going out twice.
        _channel.MarkDone(scope);
    }

    /// <summary>A message in a topic is about the run that owns it; a command or one written into General is handled there.</summary>
    private async Task OnMessageAsync(UpdateContext context, TelegramMessage message, CancellationToken ct)
    {
        string? runId = null;
        if (message.ThreadId is { } threadId)
        {
            var link = await _topics.FindByThreadAsync(context.ChatId, threadId, ct).ConfigureAwait(false);
            // A run id the topic link holds is used only when it is well formed, otherwise the
            // topic counts as not owned.
            runId = link?.RunId is { } id && RunIds.IsValidRunId(id) ? id : null;
            // In a topic no run owns, only a typed command is handled; plain text and voice notes
            // are left to whoever owns that topic, and nothing is transcribed for them.
            if (runId is null && (message.Voice is not null || TelegramIntentPatterns.Command(message.Text, context.Configuration.BotUsername) is null))
            {
                _logger.LogDebug("A message in a Telegram topic Zensavex does not own was left alone");
                return;
            }
        }

        var text = message.Text?.Trim();
        // A voice note replaces any text on the message; when it cannot be transcribed the user
        // has already been told, so nothing further is done.
        if (message.Voice is { } voice)
        {
            text = await TranscribeAsync(context, message, voice, ct).ConfigureAwait(false);
            if (text is null)
            {
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var command = TelegramIntentPatterns.Command(text, context.Configuration.BotUsername);
        // "start" is dropped here, after transcription, so a bare /start neither starts a run nor
        // triggers help.
        if (command == "start")
        {
            return;
        }

        // A command typed inside a run's topic goes to the General handling, so help and status
        // work the same everywhere.
        if (command is null && runId is not null)
        {
            await OnTopicMessageAsync(context, message, runId, text, ct).ConfigureAwait(false);
        }
        else
        {
            await OnGeneralMessageAsync(context, message, text, command, ct).ConfigureAwait(false);
        }
    }

    /// <summary>A message in a run's topic answers that run's open question or instructs it.</summary>
    private async Task OnTopicMessageAsync(UpdateContext context, TelegramMessage message, string runId, string text, CancellationToken ct)
    {
        var texts = context.Texts;
        var run = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
        if (run is null)
        {
            await ReplyAsync(context, message, texts.NoRun, ct).ConfigureAwait(false);
            return;
        }

        if (run.IsFinished)
        {
            await ReplyAsync(context, message, texts.RunFinished(run.Status, run.Subject?.Key), ct).ConfigureAwait(false);
            return;
        }

        RunQuestion? question = null;
        if (message.ReplyToMessageId is { } repliedTo)
        {
            question = RepliedQuestion(context, run, repliedTo);
            // A reply to a question already answered stops here, rather than falling through to
            // another open question or an instruction.
            if (question is not null && !question.IsPending)
            {
                await ReplyAsync(context, message, texts.AlreadyAnswered, ct).ConfigureAwait(false);
                return;
            }
        }

        // Questions of kind "habit" are never chosen for a free message, so they neither fill the
        // single-question slot nor get a pick button.
        List<RunQuestion> pending = [.. run.PendingQuestions().Where(q => q.Kind != "habit")];
        // With exactly one open question an unaddressed message answers it; with none it becomes
        // an instruction, with two or more the user picks.
        if (question is null && pending.Count == 1)
        {
            question = pending[0];
        }

        if (question is not null)
        {
            await AnswerWithTextAsync(context, message, run, question, text, ct).ConfigureAwait(false);
        }
        else if (pending.Count > 1)
        {
            await OfferPickAsync(context, message, run, pending, text, ct).ConfigureAwait(false);
        }
        else
        {
            await InstructAsync(context, message, run, text, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     In the General topic a message is a reply to a question Zensavex posted there earlier, a help, start or status
    ///     command, or a request described in the words the user wrote — which the classifier reads into one of those
    ///     actions, or into a question of its own.
    /// </summary>
    private async Task OnGeneralMessageAsync(UpdateContext context, TelegramMessage message, string text, string? command, CancellationToken ct)
    {
        var texts = context.Texts;
        if (command == "help")
        {
            await ReplyAsync(context, message, texts.Commands, ct).ConfigureAwait(false);
            return;
        }

        // Only a plain reply to a post that records both a question and a valid run id counts as
        // an answer; a reply to any other post is read like a free message.
        if (command is null && message.ReplyToMessageId is { } repliedTo)
        {
            var post = _channel.FindByMessage(context.ChatId, repliedTo);
            if (post is not null
                && post.QuestionId is not null
                && post.RunId is { } runId
                && RunIds.IsValidRunId(runId))
            {
                // Any clarifying conversation the user had open is dropped whenever a message is
                // settled without the classifier, so a later message does not continue a stale
                // one.
                ForgetClarifying(message.FromId);
                await OnQuestionReplyInGeneralAsync(context, message, runId, repliedTo, text, ct).ConfigureAwait(false);
                return;
            }
        }

        if (command == "status" || TelegramIntentPatterns.IsStatus(text))
        {
            ForgetClarifying(message.FromId);
            await StatusAsync(context, message, ct).ConfigureAwait(false);
            return;
        }

        if (TelegramIntentPatterns.TryStart(text, out var key))
        {
            ForgetClarifying(message.FromId);
            await StartAsync(context, message, key, workflow: null, ct).ConfigureAwait(false);
            return;
        }

        // An unknown command gets help and is never sent to the classifier.
        if (command is not null)
        {
            await ReplyAsync(context, message, texts.Help, ct).ConfigureAwait(false);
            return;
        }

        // Earlier messages of an open clarifying conversation come first, so the classifier reads
        // the user's words in order, the newest last.
        var messages = TakeClarifying(message.FromId);
        messages.Add(text);
        var intent = await ClassifyAsync(context, messages, ct).ConfigureAwait(false);
        if (intent is null)
        {
            await ReplyAsync(context, message, texts.Help, ct).ConfigureAwait(false);
            return;
        }

        switch (intent.Kind)
        {
            // A start or instruction without a ticket key asks back rather than guessing, keeping
            // all messages so far for the next turn.
            case "startTicket" when intent.TicketKey is { } ticket:
                await StartAsync(context, message, ticket, intent.Workflow, ct).ConfigureAwait(false);
                break;
            case "startTicket":
                await ClarifyAsync(context, message, messages, intent.Clarify ?? texts.WhichTicket, ct).ConfigureAwait(false);
                break;
            case "status":
                await StatusAsync(context, message, ct).ConfigureAwait(false);
                break;
            case "instruct" when intent.TicketKey is { } ticket:
                // When the classifier gives no instruction text, the user's own latest message is
                // handed in as the instruction.
                await InstructTicketAsync(context, message, ticket, intent.Instruction ?? text, ct).ConfigureAwait(false);
                break;
            case "instruct":
                await ClarifyAsync(context, message, messages, intent.Clarify ?? texts.WhichTicketForInstruction, ct).ConfigureAwait(false);
                break;
            default:
                if (intent.Clarify is { } clarify)
                {
                    await ClarifyAsync(context, message, messages, clarify, ct).ConfigureAwait(false);
                }
                else
                {
                    await ReplyAsync(context, message, texts.Help, ct).ConfigureAwait(false);
                }

                break;
        }
    }

    /// <summary>A reply to a question Zensavex posted in General either answers the question or explains that it did not work.</summary>
    private async Task OnQuestionReplyInGeneralAsync(UpdateContext context, TelegramMessage message, string runId, int repliedTo, string text, CancellationToken ct)
    {
        var texts = context.Texts;
        var run = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
        // A finished run counts as the question being gone, the same reply as a missing run.
        var question = run is { IsFinished: false } ? RepliedQuestion(context, run, repliedTo) : null;
        if (run is null || question is null)
        {
            await ReplyAsync(context, message, texts.QuestionGone, ct).ConfigureAwait(false);
            return;
        }

        if (!question.IsPending)
        {
            await ReplyAsync(context, message, texts.AlreadyAnswered, ct).ConfigureAwait(false);
            return;
        }

        await AnswerWithTextAsync(context, message, run, question, text, ct).ConfigureAwait(false);
    }

    /// <summary>The question a question message stands for: the posting keeps the mapping, and an older one is found by its message id.</summary>
    private RunQuestion? RepliedQuestion(UpdateContext context, AutomationRun run, int repliedTo)
    {
        var post = _channel.FindByMessage(context.ChatId, repliedTo);
        if (post is { QuestionId: { } questionId } && string.Equals(post.RunId, run.Id, StringComparison.Ordinal))
        {
            return run.Questions.FirstOrDefault(q => string.Equals(q.Id, questionId, StringComparison.Ordinal));
        }

        return run.Questions.FirstOrDefault(q => q.TelegramMessageId == repliedTo);
    }

    /// <summary>A chosen button answers its question or choice, and Telegram is told the outcome.</summary>
    private async Task OnButtonAsync(UpdateContext context, TelegramCallback callback, CancellationToken ct)
    {
        var texts = context.Texts;
        string notice;
        if (TelegramRunConversation.TryParseCallback(callback.Data, out var runId, out var questionId, out var index))
        {
            notice = await OnQuestionButtonAsync(context, callback, runId, questionId, index, ct).ConfigureAwait(false);
        }
        else if (TryParsePick(callback.Data, out var pickId, out var pickIndex))
        {
            notice = await OnPickButtonAsync(context, callback, pickId, pickIndex, ct).ConfigureAwait(false);
        }
        else
        {
            notice = texts.ButtonGone;
        }

        await _channel.AnswerButtonAsync(callback.Id, notice, ct).ConfigureAwait(false);
    }

    /// <summary>A question button answers the question it was drawn for with the option at the index it was drawn for.</summary>
    private async Task<string> OnQuestionButtonAsync(UpdateContext context, TelegramCallback callback, string runId, string questionId, int index, CancellationToken ct)
    {
        var texts = context.Texts;
        if (_inbox is null)
        {
            return texts.ButtonEngineOff;
        }

        var run = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
        var question = run?.Questions.FirstOrDefault(q => string.Equals(q.Id, questionId, StringComparison.Ordinal));
        // An index outside the options means the buttons were drawn for a question that has since
        // changed, so the press is treated as gone.
        if (run is null || question is null || index < 0 || index >= question.Options.Length)
        {
            return texts.ButtonGone;
        }

        if (!question.IsPending)
        {
            return texts.ButtonAlreadyAnswered;
        }

        var chosen = question.Options[index];
        // The option is taken straight from the index, not matched from text, so the chosen label
        // is recorded exactly.
        var refusal = await _inbox.AnswerAsync(run.Id, question.Id, new RunAnswer(chosen, null, "telegram", By(callback.FromId)), ct).ConfigureAwait(false);
        if (refusal is not null)
        {
            LogRefusal("An answer by button", run.Id, refusal);
            return texts.ButtonRefused(refusal);
        }

        return texts.ButtonChosen(chosen);
    }

    /// <summary>A pick button says which open question a remembered message answers, and hands the message to it.</summary>
    private async Task<string> OnPickButtonAsync(UpdateContext context, TelegramCallback callback, string pickId, int index, CancellationToken ct)
    {
        var texts = context.Texts;
        PendingPick? pick;
        using (_gate.EnterScope())
        {
            // An expired pick is removed on the spot, so a late press says the button is gone.
            if (_picks.TryGetValue(pickId, out pick) && pick.ExpiresAt < _time.GetUtcNow())
            {
                _picks.Remove(pickId);
                pick = null;
            }
        }

        if (pick is null || index < 0 || index >= pick.QuestionIds.Count)
        {
            return texts.ButtonGone;
        }

        if (_inbox is null)
        {
            return texts.ButtonEngineOff;
        }

        var run = await _store.ReadAsync(pick.RunId, ct).ConfigureAwait(false);
        var question = run?.Questions.FirstOrDefault(q => string.Equals(q.Id, pick.QuestionIds[index], StringComparison.Ordinal));
        if (run is null || question is null)
        {
            return texts.ButtonGone;
        }

        if (!question.IsPending)
        {
            return texts.ButtonAlreadyAnswered;
        }

        var answer = AnswerOf(question, pick.Text, callback.FromId);
        // A remembered message that matches no option of an option-only question is refused here,
        // and the pick stays so another question can be tapped.
        if (NeedsOption(question, answer))
        {
            return texts.ButtonPickAnOption;
        }

        var refusal = await _inbox.AnswerAsync(run.Id, question.Id, answer, ct).ConfigureAwait(false);
        if (refusal is null)
        {
            // The pick is removed only after the inbox accepted the answer; a refusal leaves it so
            // the user may try another question.
            using (_gate.EnterScope())
            {
                _picks.Remove(pickId);
            }

            // Button notices are plain text, so the accepted message loses its HTML tags and
            // entities are decoded.
            return StripTags(texts.Accepted);
        }

        LogRefusal("An answer by the question choice", run.Id, refusal);
        return texts.ButtonRefused(refusal);
    }

    /// <summary>An answer to a specific question, handed in through the inbox.</summary>
    private async Task AnswerWithTextAsync(UpdateContext context, TelegramMessage message, AutomationRun run, RunQuestion question, string text, CancellationToken ct)
    {
        var texts = context.Texts;
        if (_inbox is null)
        {
            await ReplyAsync(context, message, texts.EngineOff, ct).ConfigureAwait(false);
            return;
        }

        var answer = AnswerOf(question, text, message.FromId);
        if (NeedsOption(question, answer))
        {
            await ReplyAsync(context, message, texts.PickAnOption(question.Options), ct).ConfigureAwait(false);
        }
        else if (await _inbox.AnswerAsync(run.Id, question.Id, answer, ct).ConfigureAwait(false) is { } refusal)
        {
            LogRefusal("An answer from Telegram", run.Id, refusal);
            await ReplyAsync(context, message, texts.AnswerRefused(refusal), ct).ConfigureAwait(false);
        }
        else
        {
            await ReplyAsync(context, message, texts.Accepted, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     With more than one open question and a message that names none, asks which question it answers, with a button
    ///     for each of the latest ones, and remembers the message until one is tapped.
    /// </summary>
    private async Task OfferPickAsync(UpdateContext context, TelegramMessage message, AutomationRun run, List<RunQuestion> pending, string text, CancellationToken ct)
    {
        // The update id names the pick, so a redelivered update overwrites its own pick rather
        // than adding another.
        var pickId = context.Update.UpdateId.ToString(CultureInfo.InvariantCulture);
        // Only the latest eight open questions get a button; older ones cannot be chosen from this
        // message.
        var shown = pending.TakeLast(MaxPickButtons).ToList();
        List<IReadOnlyList<TelegramButton>> rows;
        using (_gate.EnterScope())
        {
            Prune();
            _picks[pickId] = new PendingPick(run.Id, text, [.. shown.Select(q => q.Id)], message.FromId, _time.GetUtcNow() + PendingLifetime);
        }

        // Each button label is cut to 48 characters on one line; the callback reads "pk:" then the
        // pick id, a colon and the index, for example "pk:1234:2".
        rows = [.. shown.Select((q, i) => (IReadOnlyList<TelegramButton>)[new TelegramButton(Cut(q.Text, 48), PickCallbackPrefix + pickId + ":" + i.ToString(CultureInfo.InvariantCulture))])];
        await ReplyAsync(context, message, context.Texts.WhichQuestion, ct, new TelegramKeyboard(rows)).ConfigureAwait(false);
    }

    /// <summary>
    ///     A message that answers no question goes to the run: first as a Telegram event the run waits for, otherwise as an
    ///     instruction through the inbox. An instruction handed in once is marked done, so a repeated update does not hand
    ///     it in again.
    /// </summary>
    private async Task InstructAsync(UpdateContext context, TelegramMessage message, AutomationRun run, string text, CancellationToken ct)
    {
        var texts = context.Texts;
        if (_inbox is null)
        {
            await ReplyAsync(context, message, texts.EngineOff, ct).ConfigureAwait(false);
            return;
        }

        // A run waiting for a Telegram event gets the message that way and no instruction is
        // handed in.
        if (await PublishToWaitingRunAsync(message, run, text, ct).ConfigureAwait(false))
        {
            await ReplyAsync(context, message, texts.Accepted, ct).ConfigureAwait(false);
            return;
        }

        // A separate done mark guards the instruction itself, so if sending the reply failed and
        // the update is redelivered, the run is not instructed twice.
        var done = context.Scope + ":instructed";
        if (_channel.Find(done) is null)
        {
            if (await _inbox.InstructAsync(run.Id, text, "telegram", ct).ConfigureAwait(false) is { } refusal)
            {
                LogRefusal("An instruction from Telegram", run.Id, refusal);
                await ReplyAsync(context, message, texts.InstructRefused(refusal), ct).ConfigureAwait(false);
                return;
            }

            _channel.MarkDone(done);
        }

        await ReplyAsync(context, message, texts.Instructed, ct).ConfigureAwait(false);
    }

    /// <summary>
    ///     Publishes the message as each Telegram event the run waits for; true when the engine took one of them for this
    ///     run.
    /// </summary>
    private async Task<bool> PublishToWaitingRunAsync(TelegramMessage message, AutomationRun run, string text, CancellationToken ct)
    {
        if (_ingress is null)
        {
            return false;
        }

        var taken = false;
        foreach (var eventId in WaitedTelegramEvents(run))
        {
            var publishEvent = ReplyEvent(message, run, text, eventId);
            if (publishEvent is null)
            {
                // One event without a correlation key means none can be built, so the message goes
                // on as an instruction instead.
                return false;
            }

            var result = await _ingress.PublishAsync(publishEvent, ct).ConfigureAwait(false);
            // A duplicate counts as taken, so a redelivered message is not also handed in as an
            // instruction.
            if (result.Accepted || result.Duplicate)
            {
                // An event the engine routed to another run does not count as taken for this one.
                if (result.RunId is null || string.Equals(result.RunId, run.Id, StringComparison.Ordinal))
                {
                    taken = true;
                    continue;
                }
            }

            _logger.LogInformation("Run {RunId}: the engine did not take the {Event} event of a Telegram message", run.Id, eventId);
        }

        return taken;
    }

    /// <summary>The Telegram events some expectation of the run waits for, a reply before a plain message.</summary>
    internal static IReadOnlyList<string> WaitedTelegramEvents(AutomationRun run)
        => [.. new[] { "telegram.reply", "telegram.message" }
           .Where(id => run.Expectations.Any(x => string.Equals(x.Event, id, StringComparison.Ordinal)))];

    /// <summary>An instruction that names a ticket, handed to that ticket's run.</summary>
    private async Task InstructTicketAsync(UpdateContext context, TelegramMessage message, string ticket, string instruction, CancellationToken ct)
    {
        var run = (await ActiveRunsAsync(ct).ConfigureAwait(false))
           .FirstOrDefault(r => string.Equals(r.Subject?.Key, ticket, StringComparison.OrdinalIgnoreCase));
        if (run is null)
        {
            await ReplyAsync(context, message, context.Texts.NotActive(ticket), ct).ConfigureAwait(false);
            return;
        }

        await InstructAsync(context, message, run, instruction, ct).ConfigureAwait(false);
    }

    /// <summary>A Telegram message as the automation event `eventId`, correlated to the run, or none when the run has no correlation key.</summary>
    internal static AutomationEvent? ReplyEvent(TelegramMessage message, AutomationRun run, string text, string eventId = "telegram.reply")
    {
        var subjectKey = run.Subject?.Key;
        var topicKey = string.Create(CultureInfo.InvariantCulture, $"tg:{message.ChatId}:topic:{message.ThreadId}");
        // The correlation key is chosen in order: one ending in ":" plus the ticket key, then this
        // chat's topic key, then the run's first key.
        var correlationKey = (string.IsNullOrEmpty(subjectKey) ? null : run.CorrelationKeys.FirstOrDefault(k => k.EndsWith(":" + subjectKey, StringComparison.OrdinalIgnoreCase)))
           ?? run.CorrelationKeys.FirstOrDefault(k => string.Equals(k, topicKey, StringComparison.OrdinalIgnoreCase))
           ?? run.CorrelationKeys.FirstOrDefault();
        if (correlationKey is null)
        {
            return null;
        }

        // The reply event keeps the bare message id; other events add ":" and their id, so one
        // message published as two events gets two distinct ids, for example "tg:-100:msg:42" and
        // "tg:-100:msg:42:telegram.message".
        var idSuffix = string.Equals(eventId, "telegram.reply", StringComparison.Ordinal)
            ? string.Empty
            : ":" + eventId;
        return new AutomationEvent(
            eventId,
            null,
            string.Create(CultureInfo.InvariantCulture, $"tg:{message.ChatId}:msg:{message.MessageId}") + idSuffix,
            correlationKey,
            message.Date,
            RunValue.Map([
                ("text", RunValue.Of(text)),
                ("body", RunValue.Of(text)),
                ("from", RunValue.Map([
                    ("id", RunValue.Of(message.FromId)),
                    ("name", RunValue.Of(message.FromName)),
                    ("username", RunValue.Of(message.FromUsername))
                ])),
                ("chatId", RunValue.Of(message.ChatId)),
                ("topicId", message.ThreadId is { } topic ? RunValue.Of((long)topic) : RunValue.Null),
                ("messageId", RunValue.Of((long)message.MessageId)),
                ("replyTo", message.ReplyToMessageId is { } replyTo ? RunValue.Of((long)replyTo) : RunValue.Null),
                ("runId", RunValue.Of(run.Id)),
                ("issue", run.Subject is { } subject
                    ? RunValue.Map([
                        ("key", RunValue.Of(subject.Key)),
                        ("summary", RunValue.Of(subject.Title))
                    ])
                    : RunValue.Null)
            ]),
            "telegram");
    }

    /// <summary>Starts a ticket's run, or finds the one already open for it, with `workflow` when one is named, and replies with the run's topic.</summary>
    private async Task StartAsync(UpdateContext context, TelegramMessage message, string key, string? workflow, CancellationToken ct)
    {
        var texts = context.Texts;
        if (_ingress is null)
        {
            await ReplyAsync(context, message, texts.EngineOff, ct).ConfigureAwait(false);
            return;
        }

        // Whether the ticket already had an active run is read before starting, so the reply can
        // say already active rather than started.
        var before = (await ActiveRunsAsync(ct).ConfigureAwait(false))
           .Any(r => string.Equals(r.Subject?.Key, key, StringComparison.OrdinalIgnoreCase));
        StartResult result;
        try
        {
            result = await _ingress.StartOrFindForIssueAsync(null, key, workflow, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Starting a ticket's run from Telegram failed");
            result = new StartResult(null, exception.Message);
        }

        if (result.RunId is not { } runId)
        {
            LogRefusal("Starting a ticket's run from Telegram", null, result.Refusal ?? "");
            await ReplyAsync(context, message, texts.StartRefused(key, result.Refusal ?? ""), ct).ConfigureAwait(false);
            return;
        }

        var run = await _store.ReadAsync(runId, ct).ConfigureAwait(false);
        if (run is { IsFinished: true })
        {
            // A found run that already finished is reported as finished rather than given a topic.
            await ReplyAsync(context, message, texts.RunFinished(run.Status, run.Subject?.Key ?? key), ct).ConfigureAwait(false);
            return;
        }

        string? url = null;
        if (run?.Subject is not null)
        {
            try
            {
                var link = await _conversation.EnsureTopicAsync(run, title: null, ct).ConfigureAwait(false);
                url = link?.Url;
            }
            catch (Exception exception) when (exception is TelegramApiException or HttpRequestException or TimeoutException or InvalidOperationException)
            {
                _logger.LogInformation("The topic of a run started from Telegram was not created yet ({Error})", exception.GetType().Name);
            }
        }

        await ReplyAsync(context, message, before ? texts.AlreadyActive(key, url) : texts.Started(key, url), ct).ConfigureAwait(false);
    }

    private async Task StatusAsync(UpdateContext context, TelegramMessage message, CancellationToken ct)
    {
        var texts = context.Texts;
        // Status lists at most fifteen runs, the earliest started first.
        var runs = (await ActiveRunsAsync(ct).ConfigureAwait(false)).OrderBy(r => r.Context.StartedAt).Take(MaxStatusLines).ToList();
        if (runs.Count == 0)
        {
            await ReplyAsync(context, message, texts.StatusEmpty, ct).ConfigureAwait(false);
            return;
        }

        var text = new System.Text.StringBuilder(texts.StatusHeader);
        foreach (var run in runs)
        {
            var name = TelegramRunConversation.TopicNameOf(run, title: null);
            text.Append('\n').Append(texts.StatusLine(name, run.Links.Telegram?.TopicUrl, run.Status));
        }

        await ReplyAsync(context, message, text.ToString(), ct).ConfigureAwait(false);
    }

    /// <summary>The model's read of what was asked, or none when there is no model to ask or asking failed.</summary>
    private async Task<TelegramIntent?> ClassifyAsync(UpdateContext context, List<string> messages, CancellationToken ct)
    {
        if (_classifier is not { IsAvailable: true })
        {
            return null;
        }

        try
        {
            // Only active runs with a ticket key are offered to the classifier as tickets.
            var tickets = (await ActiveRunsAsync(ct).ConfigureAwait(false))
               .Where(r => r.Subject is { Key.Length: > 0 })
               .Select(r => new TelegramIntentTicket(r.Subject!.Key, r.Subject.Title, context.Texts.StatusName(r.Status)))
               .ToList();
            var request = new TelegramIntentRequest(messages, tickets, context.Configuration.Language);
            return await _classifier.ClassifyAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Classifying a Telegram message failed");
            return null;
        }
    }

    /// <summary>Asks a clarifying question and remembers the messages, so the next message continues them.</summary>
    private async Task ClarifyAsync(UpdateContext context, TelegramMessage message, List<string> messages, string question, CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            Prune();
            // At most the last six messages are kept for the next turn, and the conversation
            // expires after fifteen minutes.
            _clarifying[message.FromId] = new PendingIntent([.. messages.TakeLast(MaxPendingMessages)], _time.GetUtcNow() + PendingLifetime);
        }

        await ReplyAsync(context, message, context.Texts.Clarify(question), ct).ConfigureAwait(false);
    }

    /// <summary>Removes and returns a user's clarifying conversation, or none when there is none under way.</summary>
    private List<string> TakeClarifying(long userId)
    {
        using (_gate.EnterScope())
        {
            // The conversation is removed even when it expired, so an expired one is dropped and
            // starts empty.
            if (!_clarifying.Remove(userId, out var pending) || pending.ExpiresAt < _time.GetUtcNow())
            {
                return [];
            }

            return [.. pending.Messages];
        }
    }
    private void ForgetClarifying(long userId) { using (_gate.EnterScope()) { _clarifying.Remove(userId); } }

    /// <summary>Drops the conversations and choices whose life ran out and holds the two below their bound.</summary>
    private void Prune()
    {
        var now = _time.GetUtcNow();
        foreach (var userId in _clarifying.Where(p => p.Value.ExpiresAt < now).Select(p => p.Key).ToList())
        {
            _clarifying.Remove(userId);
        }

        foreach (var pickId in _picks.Where(p => p.Value.ExpiresAt < now).Select(p => p.Key).ToList())
        {
            _picks.Remove(pickId);
        }

        // The bound is reached by removing the soonest-expiring entries until one slot is free, so
        // the entry added next leaves each dictionary at most fifty.
        while (_clarifying.Count >= MaxPending)
        {
            _clarifying.Remove(_clarifying.MinBy(p => p.Value.ExpiresAt).Key);
        }

        while (_picks.Count >= MaxPending)
        {
            _picks.Remove(_picks.MinBy(p => p.Value.ExpiresAt).Key);
        }
    }

    private async Task<IReadOnlyList<AutomationRun>> ActiveRunsAsync(CancellationToken ct)
    {
        List<AutomationRun> runs = [];
        // Runs the store still returns but that are finished are filtered again here.
        runs.AddRange((await _store.LoadActiveAsync(ct).ConfigureAwait(false)).Where(r => !r.IsFinished));
        return runs;
    }

    /// <summary>
    ///     Transcribes a voice message into the text it carries and says what was heard, or tells the user the voice could
    ///     not be used and returns none when there is no transcriber, the file is too large, it cannot be downloaded, or
    ///     transcribing fails.
    /// </summary>
    private async Task<string?> TranscribeAsync(UpdateContext context, TelegramMessage message, TelegramVoice voice, CancellationToken ct)
    {
        var texts = context.Texts;
        string? text = null;
        // A stated size above the limit skips the download; an unknown size is downloaded with the
        // same limit passed to the channel.
        if (_transcriber is not null && voice.FileSize is not ({ } size and > MaxVoiceBytes))
        {
            // The file name carries the update id and a fresh GUID, so two deliveries never share
            // a temporary file.
            var directory = Path.Combine(_paths.TmpRoot, string.Create(CultureInfo.InvariantCulture, $"tg-voice-{context.Update.UpdateId}-{Guid.NewGuid():N}.oga"));
            try
            {
                if (await _channel.DownloadAsync(voice.FileId, directory, MaxVoiceBytes, ct).ConfigureAwait(false))
                {
                    text = (await _transcriber.TranscribeAsync(directory, context.Configuration.Language, ct).ConfigureAwait(false))?.Trim();
                }
            }
            catch (Exception exception) when (exception is TelegramApiException or HttpRequestException or TimeoutException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _logger.LogWarning("A Telegram voice message could not be transcribed ({Error})", exception.GetType().Name);
                text = null;
            }
            finally
            {
                // The temporary file is deleted whether transcription worked or failed.
                TryDelete(directory);
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            await ReplyAsync(context, message, texts.VoiceUnavailable, ct).ConfigureAwait(false);
            return null;
        }

        // The heard text is echoed back before it is acted on, so the user sees what the voice was
        // read as.
        await ReplyAsync(context, message, texts.VoiceHeard(text), ct).ConfigureAwait(false);
        return text;
    }

    /// <summary>
    ///     Sends `html` as a message of its own in the message's topic and records it under its own scope, so a repeated
    ///     update does not answer twice. `keyboard` draws buttons under it.
    /// </summary>
    private async Task ReplyAsync(UpdateContext context, TelegramMessage message, string html, CancellationToken ct, TelegramKeyboard? keyboard = null)
    {
        // The first reply uses the update's own scope and later ones add ":r1", ":r2" and so on;
        // the order of replies must stay the same on a redelivery for the scopes to match.
        var index = context.Replies++;
        var scope = index == 0 ? context.Scope : context.Scope + ":r" + index.ToString(CultureInfo.InvariantCulture);
        await _channel.SendAsync(new TelegramPost(scope, message.ThreadId, html, Keyboard: keyboard), ct).ConfigureAwait(false);
    }

    /// <summary>An answer as recorded: the option the text matches, otherwise the text itself.</summary>
    internal static RunAnswer AnswerOf(RunQuestion question, string text, long fromId)
    {
        // An answer that matches an option is recorded as that option with no free text; otherwise
        // as the trimmed text alone.
        var clean = text.Trim();
        var option = RunQuestionFactory.Match(question, clean);
        return option is null
            ? new RunAnswer(null, clean, "telegram", By(fromId))
            : new RunAnswer(option, null, "telegram", By(fromId));
    }

    /// <summary>
    /// True only for a question that requires an option and an answer that is read as no option.
    /// </summary>
    private static bool NeedsOption(RunQuestion question, RunAnswer answer)
        => RunQuestionFactory.OptionRequired(question) && RunQuestionFactory.Interpret(question, answer).Item1 is null;

    private static string By(long userId) => "telegram:" + userId.ToString(CultureInfo.InvariantCulture);
    private void LogRefusal(string what, string? runId, string refusal) => _logger.LogInformation("{What} was refused (run {RunId}): {Refusal}", what, runId ?? "-", refusal);

    /// <summary>A pick button's callback: the pick's id, then the index of the chosen question.</summary>
    private static bool TryParsePick(string? data, out string pickId, out int index)
    {
        pickId = "";
        index = -1;
        if (data is null || !data.StartsWith(PickCallbackPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var parts = data[PickCallbackPrefix.Length..].Split(':');
        // The callback must be exactly the pick id and one unsigned number; anything else is not a
        // pick.
        if (parts.Length != 2 || parts[0].Length == 0 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out index))
        {
            return false;
        }

        pickId = parts[0];
        return true;
    }

    private static string Cut(string text, int max)
    {
        var inline = string.Join(' ', text.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (inline.Length == 0)
        {
            return "—";
        }

        // A longer text keeps max minus one characters and ends in an ellipsis, so the label never
        // exceeds max; an empty label becomes a dash.
        return inline.Length <= max ? inline : inline[..(max - 1)].TrimEnd() + "…";
    }

    private static string StripTags(string html) => System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>One delivery of one update.</summary>
    internal sealed class UpdateContext(TelegramUpdate update, TelegramConfiguration configuration, long chatId, string scope, TelegramConversationTexts texts)
    {
        public TelegramUpdate Update { get; } = update;
        public TelegramConfiguration Configuration { get; } = configuration;
        public long ChatId { get; } = chatId;
        public string Scope { get; } = scope;

        /// <summary>The conversation's words in the configured language.</summary>
        public TelegramConversationTexts Texts { get; } = texts;

        /// <summary>How many messages this update was answered with, so each reply gets a scope of its own.</summary>
        public int Replies { get; set; }
    }

    private sealed record PendingIntent(IReadOnlyList<string> Messages, DateTimeOffset ExpiresAt);
    private sealed record PendingPick(string RunId, string Text, IReadOnlyList<string> QuestionIds, long UserId, DateTimeOffset ExpiresAt);
}
