using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Sends the Agent's messages to the person's phone.
///
/// Every post carries a dedupe key, and a key whose post was sent is never sent a second time. The key is remembered as
/// "sending" before the first part goes out, then as "sent" once every part went out; "done" marks a key the bot recorded for
/// itself. A key still "sending" after two attempts is not tried a third time: its delivery is reported as unknown.
/// </summary>
public sealed partial class TelegramChannel : ITelegramChannel
{
    /// <summary>The outbox file name.</summary>
    public const string FileName = "outbox.json";

    /// <summary>How many posts are remembered before the oldest drop away.</summary>
    public const int MaxEntries = 1000;

    /// <summary>What one Telegram message may carry.</summary>
    public const int MaxPartLength = 4000;

    /// <summary>How many times a key is tried: once, and once more where delivery is unknown.</summary>
    internal const int MaxAttempts = 2;

    /// <summary>The outbox file's schema version.</summary>
    private const int Schema = 1;

    /// <summary>The longest question text kept beside a record.</summary>
    private const int MaxKeptHtml = 4096;

    /// <summary>The longest the outbox file is read; a longer one is moved aside.</summary>
    private const long MaxFileBytes = 16L * 1024 * 1024;

    /// <summary>The longest pause Telegram's rate limit is waited for.</summary>
    public static readonly TimeSpan MaxRateLimitWait = TimeSpan.FromSeconds(30);

    /// <summary>The pause waited when Telegram asks for one without saying how long.</summary>
    private static readonly TimeSpan DefaultRateLimitWait = TimeSpan.FromSeconds(1);

    private readonly ITelegramBotApi _api;
    private readonly ITelegramSettings _settings;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly string _root;

    /// <summary>The remembered posts, read once from the file.</summary>
    private List<TelegramPostRecord>? _entries;

    /// <summary>One gate per dedupe key: the read decision is followed by an attempt that can wait a minute, and two sends of
    /// one key must not both attempt.</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _keyLocks = new(StringComparer.Ordinal);

    /// <summary>Guards the in-memory list; never held across an await.</summary>
    private readonly Lock _gate = new();

    public TelegramChannel(ITelegramBotApi api, ITelegramSettings settings, IAutomationPaths paths, IFolderFileSystem fileSystem,
        TimeProvider? time = null, ILogger<TelegramChannel>? logger = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ArgumentNullException.ThrowIfNull(paths);
        _root = paths.TelegramRoot;
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? TimeProvider.System;
        _logger = (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>Where the outbox is kept.</summary>
    public string FilePath => Path.Combine(_root, FileName);

    /// <inheritdoc />
    public async Task<TelegramDelivery> SendAsync(TelegramPost post, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(post);
        ArgumentException.ThrowIfNullOrWhiteSpace(post.DedupeKey);
        if (string.IsNullOrWhiteSpace(post.Html))
            throw new ArgumentException("A Telegram post needs text.", nameof(post));

        var configuration = await _settings.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (!configuration.IsReady || configuration.ChatId is not { } chatId)
            return TelegramDelivery.NotConfigured;
        var token = await _settings.ReadTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token is null)
            return TelegramDelivery.NotConfigured;

        var gate = _keyLocks.GetOrAdd(post.DedupeKey, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The decision is made under the lock, between two steps that await.
            var existing = Find(post.DedupeKey);
            // A "done" record was written by MarkDone for the bot's own use and carries no chat or
            // message ids, so it reports chat 0 and no ids.
            if (existing is { State: "sent" or "done" })
                return new TelegramDelivery(TelegramDeliveryState.AlreadySent, existing.ChatId, existing.ThreadId, existing.MessageIds);
            // A key that was already tried twice without being confirmed is not tried again: the post is reported as one
            // whose delivery is unknown.
            if (existing is not null && existing.Attempts >= MaxAttempts)
            {
                _logger.LogInformation("A Telegram post whose delivery is unknown was already sent again once; it is not sent a third time");
                return new TelegramDelivery(TelegramDeliveryState.Unknown, existing.ChatId, existing.ThreadId, existing.MessageIds);
            }
            // The same text always splits the same way, so the ids kept from an earlier attempt
            // line up with the parts at the same positions.
            var parts = TelegramMessageParts.Split(post.Html, MaxPartLength);
            // Ids from an earlier attempt are kept, so a second attempt resumes at the first part
            // that has no id and never resends one that has.
            var sent = existing?.MessageIds ?? ImmutableArray<int>.Empty;
            // As many ids as parts means every part went out before the key was marked sent.
            if (existing is not null && sent.Length >= parts.Count)
            {
                Put(existing with { State = "sent" });
                return new TelegramDelivery(TelegramDeliveryState.AlreadySent, existing.ChatId, existing.ThreadId, sent);
            }

            // Remembered as sending before any part goes out, so a receipt lost on the way back never leads to a second
            // copy of the same text.
            var record = new TelegramPostRecord(post.DedupeKey, "sending", chatId, post.ThreadId, sent,
                (existing?.Attempts ?? 0) + 1, _time.GetUtcNow(), post.RunId, post.QuestionId,
                post.QuestionId is null ? null : Keep(parts[^1]));
            Put(record);

            // Starts after the parts already confirmed; with no earlier record this is zero.
            for (var i = sent.Length; i < parts.Count; i++)
            {
                var last = i == parts.Count - 1;
                // The keyboard rides only on the last part and the reply only on the first, so a
                // split post still reads as one message with its buttons at the end.
                var outgoing = new TelegramOutgoing(chatId, post.ThreadId, parts[i],
                    last ? post.Keyboard : null,
                    i == 0 ? post.ReplyToMessageId : null);
                TelegramSent message;
                try
                {
                    // The message id of each part is added to the record before the next part goes
                    // out, so a failure midway leaves the confirmed parts counted.
                    message = await SlowedDownAsync(() => _api.SendMessageAsync(token, outgoing, cancellationToken),
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (NothingLanded(ex))
                {
                    // The attempt is known not to have reached Telegram. A first attempt that sent nothing forgets the key;
                    // otherwise the attempt is not counted.
                    if (existing is null && record.MessageIds.IsEmpty)
                        Remove(post.DedupeKey);
                    else
                        Put(record with { Attempts = record.Attempts - 1 });
                    // Rethrown after the record is put right, so the caller sees the error and may
                    // try again; the next call resumes from the parts already recorded.
                    throw;
                }
                // Only the last part's record is written together with the sent state; the earlier
                // ones are written one by one so a crash keeps their ids.
                record = record with { MessageIds = record.MessageIds.Add(message.MessageId), At = _time.GetUtcNow() };
                // The last part is remembered together with the sent state below.
                if (!last)
                    Put(record);
            }

            record = record with { State = "sent" };
            Put(record);
            return new TelegramDelivery(TelegramDeliveryState.Sent, chatId, post.ThreadId, record.MessageIds);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <inheritdoc />
    public TelegramPostRecord? Find(string dedupeKey)
    {
        // An empty key never matches, so it reads as never sent.
        if (string.IsNullOrEmpty(dedupeKey)) return null;
        lock (_gate)
            return Entries().LastOrDefault(e => string.Equals(e.Key, dedupeKey, StringComparison.Ordinal));
    }

    /// <inheritdoc />
    public TelegramPostRecord? FindByMessage(long chatId, int messageId)
    {
        lock (_gate)
            return Entries().LastOrDefault(e => e.ChatId == chatId && e.MessageIds.Contains(messageId));
    }

    /// <inheritdoc />
    public TelegramPostRecord? FindQuestion(string runId, string questionId)
    {
        if (string.IsNullOrEmpty(runId) || string.IsNullOrEmpty(questionId)) return null;
        lock (_gate)
            return Entries().LastOrDefault(e => string.Equals(e.RunId, runId, StringComparison.Ordinal)
                && string.Equals(e.QuestionId, questionId, StringComparison.Ordinal));
    }

    /// <inheritdoc />
    public bool MarkDone(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (_gate)
        {
            // Returns false when the key is already known in any state, so only the first call for
            // a key records it; a record already sending or sent is never overwritten.
            if (Entries().Any(e => string.Equals(e.Key, key, StringComparison.Ordinal)))
                return false;
            // Chat 0 and no message ids: a done record stands for no message on any phone.
            Put(new TelegramPostRecord(key, "done", 0, null, ImmutableArray<int>.Empty, 1, _time.GetUtcNow(), null, null, null));
            return true;
        }
    }

    /// <inheritdoc />
    public async Task<bool> EditAsync(long chatId, int messageId, string html, TelegramKeyboard? keyboard, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(html);
        var token = await _settings.ReadTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token is null)
            return false;
        try
        {
            // An edit replaces one message: only the first part is used.
            var first = TelegramMessageParts.Split(html, MaxPartLength)[0];
            return await SlowedDownAsync(async () =>
            {
                await _api.EditMessageTextAsync(token, chatId, messageId, first, keyboard, cancellationToken).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (TelegramApiException ex) when (ex.IsMessageMissing)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task AnswerButtonAsync(string callbackId, string? text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(callbackId);
        var token = await _settings.ReadTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token is null)
            return;
        try
        {
            await _api.AnswerCallbackQueryAsync(token, callbackId, Notice(text), cancellationToken).ConfigureAwait(false);
        }
        catch (TelegramApiException ex)
        {
            // The press is already recorded; the spinner on the phone stops on its own, and the notice is only a notice.
            _logger.LogInformation("A Telegram button press could not be answered ({ErrorCode})", ex.ErrorCode);
        }
    }

    /// <inheritdoc />
    public async Task<bool> DownloadAsync(string fileId, string destinationPath, long maxBytes, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var token = await _settings.ReadTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token is null)
            return false;
        var file = await _api.GetFileAsync(token, fileId, cancellationToken).ConfigureAwait(false);
        // A file without a download path, or larger than allowed, is refused before its bytes are read.
        if (string.IsNullOrEmpty(file.FilePath) || file.FileSize > maxBytes)
            return false;
        // The directory is created private before the file, so the file is never briefly in a
        // folder others can list.
        RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(destinationPath));
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
        // On Unix the file is readable and writable by its owner alone.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            await using var output = new FileStream(destinationPath, options);
            await _api.DownloadFileAsync(token, file.FilePath, output, maxBytes, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // A partial or oversized download is not left behind on failure; the error still
            // reaches the caller.
            TryDelete(destinationPath);
            throw;
        }
    }

    /// <summary>The file as it was read, with what stopped that safe for the caller.</summary>
    private List<TelegramPostRecord> Entries()
    {
        if (_entries is not null)
            return _entries;
        try
        {
            var bytes = RunFiles.ReadAllBytes(FilePath, MaxFileBytes);
            var file = bytes is null ? null : JsonSerializer.Deserialize<OutboxFile>(bytes, RunJson.File);
            // Records with no key or no state are dropped on load, so every key and state read
            // later is set.
            _entries = (file?.Entries ?? []).Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Key) && e.State is not null).ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
        {
            // Unreadable, so the bad bytes are set aside and the outbox starts empty.
            _logger.LogWarning("The Telegram outbox was unreadable and is set aside ({Error})", ex.GetType().Name);
            // The unreadable file is moved aside before the next save writes an empty outbox over
            // its path.
            RunFiles.MoveAside(FilePath, ".corrupt");
            _entries = [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not something the file said: the bytes are left alone. Read-only callers get an empty view, while the
            // mutating paths accept this result without replacing the unread file.
            _logger.LogWarning("The Telegram outbox could not be read ({Error})", ex.GetType().Name);
            // Returns a fresh empty list without setting _entries, so the next call tries the file
            // again, and the mutating callers can tell by reference that nothing was read.
            return [];
        }
        return _entries;
    }

    /// <summary>Remembers one record and writes the file; the write is the record.</summary>
    private void Put(TelegramPostRecord record)
    {
        lock (_gate)
        {
            var entries = Entries();
            // A list that is not the cached one came from a read that failed; writing it would
            // replace the unread file with a single record, so the change is not kept.
            if (!ReferenceEquals(entries, _entries))
                return;
            // A key appears at most once; the new record goes to the end, so list order is the
            // order of last change and Trim drops from the front.
            entries.RemoveAll(e => string.Equals(e.Key, record.Key, StringComparison.Ordinal));
            entries.Add(record);
            Trim(entries);
            Save(entries);
        }
    }

    /// <summary>Forgets one key outright; only used when an attempt is known to have sent nothing.</summary>
    private void Remove(string key)
    {
        lock (_gate)
        {
            var entries = Entries();
            if (ReferenceEquals(entries, _entries) && entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.Ordinal)) > 0)
                Save(entries);
        }
    }

    private void Save(List<TelegramPostRecord> entries)
    {
        try
        {
            RunFiles.CreatePrivateDirectory(_root);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new OutboxFile(Schema, entries), RunJson.File);
            // A save that fails is only logged: the record stays in memory and the next save
            // writes the whole list again.
            DurableFile.Write(FilePath, bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("The Telegram outbox could not be saved ({Error})", ex.GetType().Name);
        }
    }

    /// <summary>Drops the oldest records past the limit, those without a question first; the newest record is kept.</summary>
    private static void Trim(List<TelegramPostRecord> entries)
    {
        var excess = entries.Count - MaxEntries;
        // Stops before the last entry, so the record just added always survives; with 1001 entries
        // one question-less record goes.
        for (var i = 0; i < entries.Count - 1 && excess > 0;)
        {
            // A question is kept where possible: its answer has to find it after a restart.
            if (entries[i].QuestionId is null)
            {
                entries.RemoveAt(i);
                excess--;
            }
            else
            {
                i++;
            }
        }
        // When only questions are left to drop, the oldest go regardless; the last entry is still
        // never reached, since excess is at most Count minus one.
        if (excess > 0)
            entries.RemoveRange(0, excess);
    }

    /// <summary>Whether an attempt is known, from its own error, not to have reached Telegram at all. An HTTP timeout and a
    /// half-open conversation are left out on purpose: the request may have been fully written before either happened, and a
    /// retry of a delivered notice is precisely the second copy this channel exists not to send.</summary>
    private static bool NothingLanded(Exception ex) => ex switch
    {
        TelegramApiException => true,
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError } => true,
        _ => false,
    };

    /// <summary>The question text kept beside a record; a text longer than <see cref="MaxKeptHtml"/> is not kept.</summary>
    private static string? Keep(string html) => html.Length <= MaxKeptHtml ? html : null;

    /// <summary>The text Telegram shows for a button press, cut to 200 characters.</summary>
    private static string? Notice(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Length <= 200 ? text : text[..199].TrimEnd() + "…";

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The outbox file's contents.</summary>
    private sealed record OutboxFile(int Schema, List<TelegramPostRecord> Entries);

    /// <summary>One Bot API call, waited out and made once more when Telegram answers 429 with a retry-after of
    /// at most a minute; any other failure, or a second 429, goes to the caller.</summary>
    private async Task<T> SlowedDownAsync<T>(Func<Task<T>> call, CancellationToken cancellationToken)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (TelegramApiException ex) when (ex.RetryAfter is { } wait && wait <= TimeSpan.FromMinutes(1))
        {
            await Task.Delay(wait, _time, cancellationToken).ConfigureAwait(false);
            return await call().ConfigureAwait(false);
        }
    }
}
