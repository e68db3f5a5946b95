/*
 * Wraps the Telegram Bot API: each public method builds a JSON body, and CallAsync posts it to the
 * method's path with the token inside that path. CallAsync first checks the method against a fixed
 * set and the token's form. It then reads the answer up to a byte cap under a linked deadline and
 * hands the bytes to Parse. Parse returns the "result" element or throws TelegramApiException, or
 * TelegramConflictException for 409. The Map* functions and the small JSON helpers turn that
 * element into domain records, reading absent or wrongly typed fields as null. DownloadFileAsync
 * is a separate GET path with its own byte cap and its own 120-second deadline.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Integrations.Telegram;

/// <summary>
/// <see cref="ITelegramBotApi"/> over the Bot API (https://core.telegram.org/bots/api): JSON in, JSON
/// out, the bot's token carried inside the method path.
/// </summary>
/// <remarks>
/// Every call carries a <b>timeout</b> (a silent network must not hang the host) and a <b>capped read</b>:
/// a lying or hostile server must not be able to grow the bot's memory. Names, answers and updates are
/// validated, not pasted through: the file path Telegram hands out decides which URL the next call goes to.
/// </remarks>
public sealed partial class TelegramBotApi : ITelegramBotApi
{
  /// <summary>The named outbound client.</summary>
  public const string ClientName = "telegram";

  // The one base: a test's server stands exactly where Telegram's does.
  private static readonly Uri DefaultBaseAddress = new("https://api.telegram.org/");

  /// <summary>The Bot API methods Zensavex calls — nothing else may be asked of the server.</summary>
  internal static readonly IReadOnlySet<string> Methods = new HashSet<string>(StringComparer.Ordinal)
  {
    "getMe",
    "getWebhookInfo",
    "getUpdates",
    "getChat",
    "getChatMember",
    "sendMessage",
    "editMessageText",
    "answerCallbackQuery",
    "createForumTopic",
    "editForumTopic",
    "closeForumTopic",
    "reopenForumTopic",
    "getFile"
  };

  /// <summary>Telegram's limit on callback data, in bytes.</summary>
  public const int MaxCallbackDataBytes = 64;

  /// <summary>Telegram's topic titles: 1–128 characters.</summary>
  public const int MaxTopicNameLength = 128;

  // The most Zensavex reads of one answer — a hostile or a broken endpoint cannot outgrow it.
  private const long MaxResponseBytes = 8L * 1024 * 1024;

  /// <summary>
  /// The deadline for every ordinary call; getUpdates uses its own poll-based deadline, and the
  /// file download uses a fixed 120 seconds.
  /// </summary>
  internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

  /// <summary>Long polling keeps its connection open up to its budget — past it is silence, not waiting.</summary>
  internal static readonly TimeSpan PollGrace = TimeSpan.FromSeconds(20);

  /// <summary>
  /// A client is asked of the factory on every call, under ClientName, so no HttpClient instance is
  /// held by this class.
  /// </summary>
  private readonly IHttpClientFactory _clients;
  private readonly ILogger _logger;
  /// <summary>
  /// The root that Address joins every method and file path onto; all three fields are set once in
  /// the constructor and only read afterwards.
  /// </summary>
  private readonly Uri _baseAddress;

  /// <summary>
  /// Delegates to the internal constructor with the real base; a null logger is accepted here and
  /// replaced there.
  /// </summary>
  public TelegramBotApi(IHttpClientFactory clients, ILogger<TelegramBotApi>? logger = null)
    : this(clients, logger, DefaultBaseAddress)
  {
  }

  /// <summary>
  /// Lets a caller supply another base address; both the factory and the base must be non-null, but
  /// the logger may be.
  /// </summary>
  internal TelegramBotApi(IHttpClientFactory clients, ILogger? logger, Uri baseAddress)
  {
    _clients = clients ?? throw new ArgumentNullException(nameof(clients));
    // Falling back to NullLogger lets CallAsync log without any null check.
    _logger = logger ?? NullLogger.Instance;
    _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));
  }

  // ---------- the calls Zensavex uses ----------

  public async Task<TelegramBot> GetMeAsync(string token, CancellationToken cancellationToken = default)
      => MapBot(await CallAsync("getMe", token, null, CallTimeout, cancellationToken).ConfigureAwait(false));

  /// <summary>
  /// Fields the answer lacks get neutral values: no "url" becomes an empty string, no
  /// "pending_update_count" becomes 0, and a missing last error stays null.
  /// </summary>
  public async Task<TelegramWebhookInfo> GetWebhookInfoAsync(string token, CancellationToken cancellationToken = default)
  {
    var result = await CallAsync("getWebhookInfo", token, null, CallTimeout, cancellationToken).ConfigureAwait(false);

    return new TelegramWebhookInfo(Text(result, "url") ?? string.Empty, Int(result, "pending_update_count") ?? 0, Text(result, "last_error_message"));
  }

  public async Task<IReadOnlyList<TelegramUpdate>> GetUpdatesAsync(string token, long offset, int timeoutSeconds, CancellationToken cancellationToken = default)
  {
    // Zero is allowed and makes a short poll, whose deadline is then just the 20-second grace; for
    // example, 30 gives a 50-second deadline.
    ArgumentOutOfRangeException.ThrowIfNegative(timeoutSeconds);

    // Only messages and callback queries are asked for, which are the two kinds MapUpdate reads.
    var body = new JsonObject
    {
      ["offset"] = offset,
      ["timeout"] = timeoutSeconds,
      ["allowed_updates"] = new JsonArray { "message", "callback_query" }
    };

    // The connection is expected to stay open – but no longer than the long poll plus its grace.
    var result = await CallAsync("getUpdates", token, body, TimeSpan.FromSeconds(timeoutSeconds) + PollGrace, cancellationToken).ConfigureAwait(false);

    // Parse returns a default element when an "ok" answer has no "result", and that element's kind
    // is Undefined, so this check also rejects that case.
    if (result.ValueKind != JsonValueKind.Array)
      throw new TelegramApiException("getUpdates", 502, "the answer is not a list of updates");

    var updates = new List<TelegramUpdate>();

    foreach (var element in result.EnumerateArray())
    {
      // Entries that are not objects, or that lack a numeric update_id, map to null and are
      // dropped, so the list can be shorter than the server's array.
      var update = MapUpdate(element);

      if (update is not null)
        updates.Add(update);
    }

    return updates;
  }

  public async Task<TelegramChat> GetChatAsync(string token, long chatId, CancellationToken cancellationToken = default)
  {
    var result = await CallAsync("getChat", token, new JsonObject { ["chat_id"] = chatId }, CallTimeout, cancellationToken).ConfigureAwait(false);

    // A missing id falls back to the chat asked about, and a missing type becomes an empty string;
    // title may stay null and is_forum is true only for a JSON true.
    return new TelegramChat(Long(result, "id") ?? chatId, Text(result, "type") ?? string.Empty, Text(result, "title"), Bool(result, "is_forum"));
  }

  public async Task<TelegramChatMember> GetChatMemberAsync(string token, long chatId, long userId, CancellationToken cancellationToken = default)
  {
    var body = new JsonObject { ["chat_id"] = chatId, ["user_id"] = userId };
    // Both ids are sent as numbers; the member's id is read back from the nested "user" object.
    var result = await CallAsync("getChatMember", token, body, CallTimeout, cancellationToken).ConfigureAwait(false);

    // If "user" is absent or carries no numeric id, the userId that was asked about is used
    // instead.
    return new TelegramChatMember(Object(result, "user") is { } user ? Long(user, "id") ?? userId : userId, Text(result, "status") ?? string.Empty, Bool(result, "can_manage_topics"));
  }

  public async Task<TelegramSent> SendMessageAsync(string token, TelegramOutgoing message, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(message);

    // Blank text is refused before any request is made.
    if (string.IsNullOrWhiteSpace(message.Html))
      throw new ArgumentException("Telegram does not send an empty message.", nameof(message));

    // parse_mode HTML means the Html property is sent as markup, not as plain text; link previews
    // are switched off for every message sent here.
    var body = new JsonObject
    {
      ["chat_id"] = message.ChatId,
      ["text"] = message.Html,
      ["parse_mode"] = "HTML",
      ["link_preview_options"] = new JsonObject { ["is_disabled"] = true }
    };

    // The optional fields are added only when set, so the server sees them absent rather than
    // null.
    if (message.ThreadId is { } threadId)
      body["message_thread_id"] = threadId;

    if (message.Keyboard is { } keyboard)
      body["reply_markup"] = Keyboard(keyboard);

    // With allow_sending_without_reply the message is still sent if the message it answers no
    // longer exists.
    if (message.ReplyToMessageId is { } replyTo)
      body["reply_parameters"] = new JsonObject { ["message_id"] = replyTo, ["allow_sending_without_reply"] = true };

    var result = await CallAsync("sendMessage", token, body, CallTimeout, cancellationToken).ConfigureAwait(false);

    // MapSent prefers what the server reports and falls back to the outgoing message for the chat
    // and the thread.
    return MapSent(result, message);
  }

  public async Task EditMessageTextAsync(string token, long chatId, int messageId, string html, TelegramKeyboard keyboard, CancellationToken cancellationToken = default)
  {
    if (string.IsNullOrWhiteSpace(html))
      throw new ArgumentException("Telegram does not accept an empty message.", nameof(html));

    // The same HTML and preview settings as SendMessageAsync, so an edited message renders like a
    // sent one.
    var body = new JsonObject { ["chat_id"] = chatId, ["message_id"] = messageId, ["text"] = html, ["parse_mode"] = "HTML" };
    body["link_preview_options"] = new JsonObject { ["is_disabled"] = true };
    // A null keyboard sends an empty inline_keyboard, which leaves the edited message with no
    // buttons instead of keeping the old ones.
    body["reply_markup"] = keyboard is not null ? Keyboard(keyboard) : new JsonObject { ["inline_keyboard"] = new JsonArray() };

    try
    {
      // The edited message the server returns is not needed and is discarded.
      await CallAsync("editMessageText", token, body, CallTimeout, cancellationToken).ConfigureAwait(false);
    }
    catch (TelegramApiException ex) when (ex.ErrorCode == 400 && ex.Description.Contains("message is not modified", StringComparison.OrdinalIgnoreCase))
    {
      // An edit to the same words is not an error.
    }
  }

  public async Task AnswerCallbackQueryAsync(string token, string callbackId, string? text, CancellationToken cancellationToken = default)
  {
    // A null, empty or blank callback id throws before any request.
    ArgumentException.ThrowIfNullOrWhiteSpace(callbackId);

    var body = new JsonObject { ["callback_query_id"] = callbackId };

    if (!string.IsNullOrWhiteSpace(text))
      body["text"] = text.Length > 200 ? text[..200] : text;

    await CallAsync("answerCallbackQuery", token, body, CallTimeout, cancellationToken).ConfigureAwait(false);
  }

  public async Task<TelegramForumTopic> CreateForumTopicAsync(string token, long chatId, string name, CancellationToken cancellationToken = default)
  {
    // The name is checked locally, so a blank or overlong title never reaches the server.
    RequireTopicName(name);

    var result = await CallAsync("createForumTopic", token, new JsonObject { ["chat_id"] = chatId, ["name"] = name }, CallTimeout, cancellationToken).ConfigureAwait(false);

    // A topic without a thread number cannot be addressed later, so that answer is treated as a
    // bad gateway (502).
    if (Int(result, "message_thread_id") is not { } threadId)
      throw new TelegramApiException("createForumTopic", 502, "the answer names no topic");

    // The title falls back to the name that was requested when the answer omits it.
    return new TelegramForumTopic(threadId, Text(result, "name") ?? name);
  }

  public Task EditForumTopicAsync(string token, long chatId, int threadId, string name, CancellationToken cancellationToken = default)
  {
    // Uses the same name rule as creation; the call goes through TopicCallAsync, so an unchanged
    // name counts as success.
    RequireTopicName(name);

    return TopicCallAsync("editForumTopic", token,
      new JsonObject { ["chat_id"] = chatId, ["message_thread_id"] = threadId, ["name"] = name }, cancellationToken);
  }

  /// <summary>
  /// A topic that is already closed is reported by the server as TOPIC_NOT_MODIFIED, which
  /// TopicCallAsync treats as success.
  /// </summary>
  public Task CloseForumTopicAsync(string token, long chatId, int threadId, CancellationToken cancellationToken = default)
      => TopicCallAsync("closeForumTopic", token, new JsonObject { ["chat_id"] = chatId, ["message_thread_id"] = threadId }, cancellationToken);

  /// <summary>
  /// Likewise, a topic that is already open is not treated as a failure.
  /// </summary>
  public Task ReopenForumTopicAsync(string token, long chatId, int threadId, CancellationToken cancellationToken = default)
      => TopicCallAsync("reopenForumTopic", token, new JsonObject { ["chat_id"] = chatId, ["message_thread_id"] = threadId }, cancellationToken);

  public async Task<TelegramFile> GetFileAsync(string token, string fileId, CancellationToken cancellationToken = default)
  {
    // Blank ids are refused before the call.
    ArgumentException.ThrowIfNullOrWhiteSpace(fileId);

    var result = await CallAsync("getFile", token, new JsonObject { ["file_id"] = fileId }, CallTimeout, cancellationToken).ConfigureAwait(false);

    // file_path can be null; a caller must have a path that passes IsFilePath before
    // DownloadFileAsync will accept it.
    return new TelegramFile(Text(result, "file_id") ?? fileId, Text(result, "file_path"), Long(result, "file_size"));
  }

  public async Task DownloadFileAsync(string token, string filePath, Stream destination, long maxBytes, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(destination);
    // A cap of zero or less is refused, so any download can hold at least one byte.
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
    // The path is Telegram's to give — but it names the URL this call goes to, so it is checked here too
    // (a doctored one must not walk the request to another host).
    if (!IsFilePath(filePath))
      throw new ArgumentException("Not a file path Telegram hands out.", nameof(filePath));

    // The token is checked by RequireToken before it becomes part of the path, just as in
    // CallAsync.
    using var request = new HttpRequestMessage(HttpMethod.Get, Address("file/bot" + RequireToken(token) + "/" + filePath));
    // A download gets two minutes – but no longer.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // The limit covers the headers, the body read and every write to destination.
    timeout.CancelAfter(TimeSpan.FromSeconds(120));

    try
    {
      // ResponseHeadersRead lets the size checks run before any of the body is read.
      using var response = await _clients.CreateClient(ClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);

      if (!response.IsSuccessStatusCode)
        throw new TelegramApiException("file download", (int)response.StatusCode, "the file could not be downloaded");

      // An announced length over the cap fails at once; without a Content-Length header, only the
      // counting loop enforces the cap.
      if (response.Content.Headers.ContentLength is { } announced && announced > maxBytes)
        throw new InvalidDataException($"The file is larger than {maxBytes} bytes.");

      await using var source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);

      // The chunk size only sets how much is read per pass; the cap is enforced on the running
      // total.
      var buffer = new byte[81920];
      long total = 0;
      int read;

      while ((read = await source.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
      {
        total += read;

        // The chunk that crosses the cap is not written, but earlier chunks already are; for
        // example, with a cap of 100000, the first 81920 bytes are written and the next chunk
        // throws.
        if (total > maxBytes)
          throw new InvalidDataException($"The file is larger than {maxBytes} bytes.");

        await destination.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
      }
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      // The caller's own cancellation is excluded by the filter and propagates unchanged; only the
      // internal timer becomes a TimeoutException.
      throw new TimeoutException("Telegram file download did not finish within 120 seconds.");
    }
    catch (HttpRequestException ex)
    {
      // Unreachable rebuilds the error without the original message, which can contain the URL and
      // therefore the token.
      throw Unreachable("file download", ex);
    }
  }

  /// <summary>
  /// Naming and closing a topic a human can already have renamed or closed by hand is not a failure — the
  /// point of the call is a topic that is named so and closed.
  /// </summary>
  private async Task TopicCallAsync(string method, string token, JsonObject body, CancellationToken cancellationToken)
  {
    try
    {
      // Any other failure, including a timeout or a different 400, still propagates from here.
      await CallAsync(method, token, body, CallTimeout, cancellationToken).ConfigureAwait(false);
    }
    catch (TelegramApiException ex) when (ex.ErrorCode == 400 && ex.Description.Contains("TOPIC_NOT_MODIFIED", StringComparison.Ordinal))
    {
    }
  }

  // ---------- the call itself ----------

  /// <summary>Performs one method and returns the answer's <c>result</c> — throwing on anything else.</summary>
  private async Task<JsonElement> CallAsync(string method, string token, JsonObject? body, TimeSpan timeout, CancellationToken cancellationToken)
  {
    // The method names an address: only the known ones are called.
    if (!Methods.Contains(method))
      throw new InvalidOperationException("Zensavex does not call the Telegram method " + method + ".");

    // A malformed token throws ArgumentException before any request exists, so it never becomes
    // part of a URL.
    var uri = Address("bot" + RequireToken(token) + "/" + method);

    using var request = new HttpRequestMessage(HttpMethod.Post, uri);
    // Methods that take no arguments still send an empty JSON object as the body.
    request.Content = new StringContent((body ?? new JsonObject()).ToJsonString(), Encoding.UTF8, "application/json");

    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // The deadline is linked to the caller's token, so either one cancels the send and the capped
    // read.
    deadline.CancelAfter(timeout);

    try
    {
      // Headers-only completion lets ReadCappedAsync see Content-Length and stop before a large
      // body is buffered.
      using var response = await _clients.CreateClient(ClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);

      // Capped: the endpoint cannot outgrow the buffer.
      var content = await ReadCappedAsync(response.Content, deadline.Token).ConfigureAwait(false);

      // Only the method and the status are logged; the URL, which holds the token, is not.
      _logger.LogDebug("Telegram {Method} answered {Status}", method, (int)response.StatusCode);

      // Parse also handles non-success statuses, because the Bot API puts its error in the JSON
      // body.
      return Parse(method, response.StatusCode, content);
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      // The seconds are formatted culture-invariantly with no decimals, for example "50" for a
      // 30-second poll.
      throw new TimeoutException($"Telegram {method} did not answer within {timeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} seconds.");
    }
    catch (HttpRequestException ex)
    {
      // Transport failures are reduced to the error kind and status, without the URL-bearing
      // message.
      throw Unreachable(method, ex);
    }
    catch (IOException)
    {
      // A read that breaks off mid-body is reported as ResponseEnded instead of a raw IOException.
      throw new HttpRequestException(HttpRequestError.ResponseEnded, "Telegram " + method + ": the answer broke off.");
    }
  }

  /// <summary>
  /// Trimming the base's trailing slash before adding one yields exactly one slash whether or not
  /// the base ends in "/".
  /// </summary>
  private Uri Address(string relativePath)
      => new(_baseAddress.AbsoluteUri.TrimEnd('/') + "/" + relativePath, UriKind.Absolute);

  /// <summary>One cause, without the address — HttpClient's own message carries the request's URL, and the URL names the token.</summary>
  private static HttpRequestException Unreachable(string method, HttpRequestException ex)
      => new(ex.HttpRequestError, $"Telegram {method} could not be reached ({ex.HttpRequestError}).", null, ex.StatusCode);

  private static async Task<byte[]> ReadCappedAsync(HttpContent content, CancellationToken cancellationToken)
  {
    // A missing Content-Length does not match this pattern, so such answers are limited by the
    // loop below.
    if (content.Headers.ContentLength is > MaxResponseBytes)
      throw new HttpRequestException(HttpRequestError.ConfigurationLimitExceeded, "Telegram answered more than Zensavex reads.");

    await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    // The answer is gathered in memory, so the cap also bounds the memory each call uses.
    using var buffer = new MemoryStream();

    var chunk = new byte[16 * 1024];
    int read;

    while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
    {
      // The check comes before each write, so the buffer never exceeds MaxResponseBytes; an answer
      // of exactly 8 MiB is still accepted.
      if (buffer.Length + read > MaxResponseBytes)
        throw new HttpRequestException(HttpRequestError.ConfigurationLimitExceeded, "Telegram answered more than Zensavex reads.");

      buffer.Write(chunk, 0, read);
    }

    // The whole answer is returned as one array for JsonDocument to parse.
    return buffer.ToArray();
  }

  /// <summary>One answer into its <c>result</c> — throwing when it says no (or when it says nothing at all).</summary>
  internal static JsonElement Parse(string method, HttpStatusCode status, byte[] bytes)
  {
    JsonDocument document;

    try
    {
      // Bytes that are not valid JSON, such as an HTML error page, land in the catch below.
      document = JsonDocument.Parse(bytes);
    }
    catch (JsonException)
    {
      // A gateway error, a proxy's page: the cause is the status, never the body.
      var code = (int)status is >= 200 and < 300 ? (int)HttpStatusCode.BadGateway : (int)status;
      // A body that is not JSON under a 2xx status becomes 502; under an error status, for example
      // 504, that status is kept.
      throw new TelegramApiException(method, code, $"the server answered HTTP {(int)status} without a Bot API answer");
    }

    using (document)
    {
      // The result is cloned before returning because the document, and every element backed by
      // it, is disposed when this block ends.
      var root = document.RootElement;

      // A JSON array, string or number at the top level is not a Bot API answer.
      if (root.ValueKind != JsonValueKind.Object)
        throw new TelegramApiException(method, 502, "the answer is not a Bot API object");

      // The Bot API answers success through "ok".
      if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        return root.TryGetProperty("result", out var result) ? result.Clone() : default;

      // The body's error_code wins; without one, the HTTP status is used, with 2xx mapped to 502
      // because a success status with ok not true is still a failure.
      var errorCode = Int(root, "error_code") ?? ((int)status is >= 200 and < 300 ? 502 : (int)status);
      var description = Text(root, "description") ?? $"HTTP {(int)status}";
      // retry_after, for example 5, becomes a RetryAfter of five seconds on the exception; it
      // stays null when absent.
      var retryAfter = Object(root, "parameters") is { } parameters ? Int(parameters, "retry_after") : null;
      // migrate_to_chat_id comes from the same "parameters" object and is passed on as is.
      var migrateTo = Object(root, "parameters") is { } supergroup ? Long(supergroup, "migrate_to_chat_id") : null;

      // 409 gets its own exception type, so callers can tell it apart from other API errors.
      if (errorCode == (int)HttpStatusCode.Conflict)
        throw new TelegramConflictException(method, description);

      throw new TelegramApiException(method, errorCode, description, retryAfter is { } seconds ? TimeSpan.FromSeconds(seconds) : null, migrateTo);
    }
  }

  // ---------- mapping ----------

  internal static TelegramBot MapBot(JsonElement result)
  {
    // Without a numeric id there is no bot to describe; the other fields default to empty strings
    // or false.
    var botId = Long(result, "id") ?? throw new TelegramApiException("getMe", 502, "the answer names no bot");

    return new TelegramBot(botId, Text(result, "username") ?? string.Empty, Text(result, "first_name") ?? string.Empty,
        Bool(result, "can_join_groups"), Bool(result, "can_read_all_group_messages"));
  }

  internal static TelegramUpdate? MapUpdate(JsonElement update)
  {
    // A non-object entry or one without a numeric update_id returns null, and GetUpdatesAsync
    // skips it.
    if (update.ValueKind != JsonValueKind.Object || Long(update, "update_id") is not { } id)
      return null;

    var message = Object(update, "message") is { } m ? MapMessage(m) : null;
    // Either part may be null, and both are when an update carries neither a usable message nor a
    // callback.
    var callback = Object(update, "callback_query") is { } c ? MapCallback(c) : null;

    return new TelegramUpdate(id, message, callback);
  }

  internal static TelegramMessage? MapMessage(JsonElement message)
  {
    // A message without an id, a chat object, or a numeric chat id cannot be answered, so it maps
    // to null.
    if (Int(message, "message_id") is not { } id || Object(message, "chat") is not { } chat || Long(chat, "id") is not { } chatId)
      return null;

    var from = Object(message, "from");
    // Only a message that is in a topic carries one — the General topic's answers are sent without a
    // thread, and a thread number there would point a reply at a topic that does not exist.
    var thread = Bool(message, "is_topic_message") ? Int(message, "message_thread_id") : null;
    // Only the id of the replied-to message is kept, not its content.
    var replyTo = Object(message, "reply_to_message") is { } reply ? Int(reply, "message_id") : null;

    // A reply to the first message of a topic is the thread itself, not a threaded reply.
    if (replyTo is not null && replyTo == thread)
      replyTo = null;

    // A voice note is kept only with a file_id; its duration defaults to 0, while its MIME type
    // and size may stay null.
    TelegramVoice? voice = Object(message, "voice") is { } v && Text(v, "file_id") is { } voiceFileId
        ? new TelegramVoice(voiceFileId, Int(v, "duration") ?? 0, Text(v, "mime_type"), Long(v, "file_size"))
        : null;

    // With no sender, the id is 0, the names are null and is_bot is false; the text falls back to
    // the caption, and a missing date becomes the Unix epoch.
    return new TelegramMessage(id, chatId, Text(chat, "type") ?? string.Empty, Bool(chat, "is_forum"), Text(chat, "title"), thread,
        from is null ? 0 : Long(from.Value, "id") ?? 0,
        from is null ? null : PersonName(from.Value),
        from is null ? null : Text(from.Value, "username"),
        from is not null && Bool(from.Value, "is_bot"),
        Text(message, "text") ?? Text(message, "caption"), replyTo, voice,
        DateTimeOffset.FromUnixTimeSeconds(Long(message, "date") ?? 0));
  }

  internal static TelegramCallback? MapCallback(JsonElement callback)
  {
    // A callback without an id cannot be answered, so it maps to null.
    if (Text(callback, "id") is not { } id)
      return null;

    var from = Object(callback, "from");
    var message = Object(callback, "message");

    // The chat id is null when the callback has no message or that message has no chat object; the
    // thread is read only when is_topic_message is true.
    return new TelegramCallback(id, from is null ? 0 : Long(from.Value, "id") ?? 0,
        from is null ? null : PersonName(from.Value),
        message is null || Object(message.Value, "chat") is not { } chat ? null : Long(chat, "id"),
        message is null ? null : Int(message.Value, "message_id"),
        message is not null && Bool(message.Value, "is_topic_message") ? Int(message.Value, "message_thread_id") : null,
        Text(callback, "data"));
  }

  private static TelegramSent MapSent(JsonElement result, TelegramOutgoing message)
  {
    // Without a message id the sent message cannot be edited or replied to later, so that answer
    // is treated as a 502.
    var messageId = Int(result, "message_id") ?? throw new TelegramApiException("sendMessage", 502, "the answer names no message");
    var chatId = Object(result, "chat") is { } chat && Long(chat, "id") is { } id ? id : message.ChatId;
    // When the answer is not marked as a topic message, the thread that was requested is kept.
    var threadId = Bool(result, "is_topic_message") ? Int(result, "message_thread_id") : message.ThreadId;

    // A missing date becomes the Unix epoch rather than failing the send.
    return new TelegramSent(messageId, chatId, threadId, DateTimeOffset.FromUnixTimeSeconds(Long(result, "date") ?? 0));
  }

  /// <summary>
  /// One keyboard row per row, the label shown, the callback data sent back. Nothing is parsed out of a
  /// label — a button is exactly what it is.
  /// </summary>
  internal static JsonObject Keyboard(TelegramKeyboard keyboard)
  {
    var rows = new JsonArray();

    foreach (var row in keyboard.Rows)
    {
      var buttons = new JsonArray();

      foreach (var button in row)
      {
        // Blank labels are refused for the whole keyboard, not skipped one button at a time.
        if (string.IsNullOrWhiteSpace(button.Text))
          throw new ArgumentException("A button needs a label.", nameof(keyboard));

        // The limit counts UTF-8 bytes, not characters: 64 ASCII characters pass, but 22
        // three-byte characters make 66 bytes and fail.
        if (string.IsNullOrEmpty(button.CallbackData) || Encoding.UTF8.GetByteCount(button.CallbackData) > MaxCallbackDataBytes)
          throw new ArgumentException($"A button's callback data must be 1–{MaxCallbackDataBytes} bytes.", nameof(keyboard));

        buttons.Add(new JsonObject { ["text"] = button.Text, ["callback_data"] = button.CallbackData });
      }

      // Rows with no buttons are left out, so an empty row never reaches the server.
      if (buttons.Count > 0)
        rows.Add(buttons);
    }

    return new JsonObject { ["inline_keyboard"] = rows };
  }

  private static string? PersonName(JsonElement user)
  {
    var first = Text(user, "first_name");
    var last = Text(user, "last_name");
    // Blank parts are dropped before joining; for example, first "A" with no last name gives "A",
    // and first "A" with last "B" gives "A B".
    var full = string.Join(' ', new[] { first, last }.Where(p => !string.IsNullOrWhiteSpace(p)));

    // With both parts missing, the username is used, and the result is null when that is missing
    // too.
    return full.Length > 0 ? full : Text(user, "username");
  }

  // ---------- shape ----------

  /// <summary>The strings Telegram hands out and Zensavex puts into paths are validated, not pasted through.</summary>
  private static string RequireToken(string token)
  {
    // The check runs before the token is placed into any path, so a malformed value never reaches
    // a request.
    if (!TelegramBotToken.IsWellFormed(token))
      throw new ArgumentException("Not a Telegram bot token.", nameof(token));

    return token;
  }

  private static void RequireTopicName(string name)
  {
    // The length is counted in UTF-16 code units, and a whitespace-only name counts as empty.
    if (string.IsNullOrWhiteSpace(name) || name.Length > MaxTopicNameLength)
      throw new ArgumentException($"A topic name must be 1–{MaxTopicNameLength} characters.", nameof(name));
  }

  /// <summary>
  /// The path must be non-empty and at most 512 characters, match the pattern below, and contain no
  /// "..", so it cannot climb out of the file folder.
  /// </summary>
  private static bool IsFilePath(string path)
      => !string.IsNullOrEmpty(path) && path.Length <= 512 && FilePathShape().IsMatch(path) && !path.Contains("..", StringComparison.Ordinal);

  /// <summary>
  /// The first character excludes "." and "/", so a path cannot be absolute or start with a dot;
  /// the match is bounded by a one-second timeout.
  /// </summary>
  [GeneratedRegex(@"^[A-Za-z0-9_\-][A-Za-z0-9_\-./]*$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
  private static partial Regex FilePathShape();

  // ---------- JSON plumbing ----------

  private static JsonElement? Object(JsonElement element, string name)
      => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;

  /// <summary>
  /// Wrong kinds read as absent: a number where text is expected returns null, just like a missing
  /// property.
  /// </summary>
  private static string? Text(JsonElement element, string name)
      => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

  /// <summary>
  /// Returns null for a number that does not fit in 64 bits or has a fraction.
  /// </summary>
  private static long? Long(JsonElement element, string name)
      => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;

  /// <summary>
  /// Stricter than Long: a value such as 3000000000 reads as null here but as a number there.
  /// </summary>
  private static int? Int(JsonElement element, string name)
      => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

  /// <summary>
  /// Only a JSON true counts; false, a missing property, and the string "true" all read as false.
  /// </summary>
  private static bool Bool(JsonElement element, string name)
      => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
