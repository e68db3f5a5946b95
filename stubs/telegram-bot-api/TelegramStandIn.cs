// Stand-in for the Telegram Bot API server (api.telegram.org). It knows one bot (its token and username)
// and serves, under /bot<token>/<method> on 127.0.0.1, the methods TelegramBotApi calls: getMe,
// getWebhookInfo, getUpdates (long-polled), sendMessage, editMessageText, answerCallbackQuery,
// createForumTopic, closeForumTopic, reopenForumTopic and getFile (with the file download under
// /file/bot<token>/<path>). Chats, their messages and forum topics, the callback answers and the update
// queue live in memory. Another token is answered 401, as Telegram does. A user's side is posted through
// the stand-in's own routes: POST /standin/message (a message, or a voice note from a local file, into a
// chat, which the first message creates) and POST /standin/press (a press on a button of a bot message);
// GET /standin/chats shows what it holds. Every call the bot makes is recorded (Calls) with its arguments and answer.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensavex.Stubs.TelegramBotApi;

/// <summary>One call the bot made: its method, its arguments and what it was answered ("ok", or the error).</summary>
public sealed record BotCall(string Method, string Arguments, string Answer);

/// <summary>A refusal in the Bot API's own shape: its error code and description.</summary>
public sealed class BotApiError(int code, string description) : Exception(description)
{
    public int Code { get; } = code;
}

public sealed partial class TelegramStandIn : IDisposable
{
    // Printed as written (Telegram's HTML and any language), not \u-escaped.
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly HttpListener _listener;
    private readonly Lock _gate = new();
    private readonly Dictionary<long, Chat> _chats = [];
    private readonly List<JsonObject> _updates = [];
    private readonly Dictionary<string, JsonObject?> _callbacks = [];
    private readonly Dictionary<string, (string Path, byte[] Bytes)> _files = [];
    private readonly List<BotCall> _calls = [];
    private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextUpdate = 1;

    private TelegramStandIn(HttpListener listener, string token, string botUsername, string baseUrl)
    {
        _listener = listener;
        Token = token;
        BotUsername = botUsername;
        BotId = long.Parse(token[..token.IndexOf(':')]);
        BaseUrl = baseUrl;
    }

    /// <summary>http://127.0.0.1:PORT/ (with the trailing slash).</summary>
    public string BaseUrl { get; }

    public string Token { get; }

    public string BotUsername { get; }

    public long BotId { get; }

    /// <summary>Raised for each call the bot makes, after it was answered.</summary>
    public event Action<BotCall>? Called;

    /// <summary>Raised for each update a user's message or press queued.</summary>
    public event Action<JsonObject>? Posted;

    public IReadOnlyList<BotCall> Calls
    {
        get { lock (_gate) return [.. _calls]; }
    }

    public static TelegramStandIn Start(string token, string botUsername = "zensavex_standin_bot", int port = 0)
    {
        if (!TokenShape().IsMatch(token))
            throw new ArgumentException("A bot token is digits, a colon and 30–80 letters, digits, '_' or '-'.", nameof(token));
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        var server = new TelegramStandIn(listener, token, botUsername, baseUrl);
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    // ---------- the user's side ----------

    /// <summary>
    /// A user's message into a chat, queued as an update. A chat the stand-in does not know yet is created: a negative
    /// id is a supergroup named <paramref name="chatTitle"/> (a forum unless <paramref name="forum"/> is false), a
    /// positive one the private chat with the user. In a topic the message carries its thread; a voice note is read
    /// from a local file and served through getFile.
    /// </summary>
    public JsonObject PostMessage(long chatId, long fromId, string fromName, string? text, int? threadId = null,
        int? replyTo = null, string? chatTitle = null, bool forum = true, string? voicePath = null)
    {
        lock (_gate)
        {
            if (!_chats.TryGetValue(chatId, out var chat))
                _chats[chatId] = chat = chatId < 0
                    ? new Chat(chatId, "supergroup", chatTitle ?? "Group " + chatId, forum)
                    : new Chat(chatId, "private", null, false);
            if (threadId is { } thread && !chat.Topics.ContainsKey(thread))
                throw new BotApiError(400, "Bad Request: message thread not found");
            var message = new JsonObject
            {
                ["message_id"] = chat.NextMessageId++,
                ["from"] = User(fromId, fromName, isBot: false),
                ["chat"] = chat.ToJson(),
                ["date"] = Now(),
            };
            if (text is not null)
                message["text"] = text;
            if (voicePath is not null)
            {
                var bytes = File.ReadAllBytes(voicePath);
                var fileId = "voice-" + (_files.Count + 1);
                _files[fileId] = ("voice/file_" + (_files.Count + 1) + ".oga", bytes);
                // The voice note's duration is always 1 here, whatever the file holds, unlike
                // Telegram, which reports the recording's length in seconds.
                message["voice"] = new JsonObject
                {
                    ["file_id"] = fileId, ["file_unique_id"] = fileId, ["duration"] = 1,
                    ["mime_type"] = "audio/ogg", ["file_size"] = bytes.Length,
                };
            }
            if (threadId is { } topic)
            {
                message["message_thread_id"] = topic;
                message["is_topic_message"] = true;
            }
            // Telegram makes a message in a topic a reply to the topic's first message unless it replies to another.
            if ((replyTo ?? threadId) is { } repliedId)
            {
                if (!chat.Messages.TryGetValue(repliedId, out var replied))
                    throw new BotApiError(400, "Bad Request: message to be replied not found");
                // The copy keeps the replied message's own reply_to_message, unlike Telegram,
                // which leaves that field out of a nested reply.
                message["reply_to_message"] = replied.DeepClone();
            }
            chat.Messages[message["message_id"]!.GetValue<int>()] = message;
            return Queue("message", message);
        }
    }

    /// <summary>A user's press on a button of one of the bot's messages, named by its label or its callback data.</summary>
    public JsonObject PressButton(long chatId, int messageId, long fromId, string fromName, string button)
    {
        lock (_gate)
        {
            if (!_chats.TryGetValue(chatId, out var chat) || !chat.Messages.TryGetValue(messageId, out var message))
                throw new BotApiError(400, "Bad Request: message not found");
            var pressed = (message["reply_markup"]?["inline_keyboard"]?.AsArray() ?? [])
                .SelectMany(row => row!.AsArray())
                .FirstOrDefault(b => b!["text"]!.GetValue<string>() == button || b["callback_data"]?.GetValue<string>() == button)
                ?? throw new BotApiError(400, "Bad Request: the message has no such button");
            var id = (BotId * 1000 + _callbacks.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _callbacks[id] = null;
            return Queue("callback_query", new JsonObject
            {
                ["id"] = id,
                ["from"] = User(fromId, fromName, isBot: false),
                ["message"] = message.DeepClone(),
                ["chat_instance"] = chatId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["data"] = pressed["callback_data"]?.DeepClone(),
            });
        }
    }

    /// <summary>The chats with their topics and messages, and the answers given to button presses.</summary>
    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            var chats = new JsonArray();
            foreach (var chat in _chats.Values)
            {
                var json = chat.ToJson();
                json["topics"] = new JsonArray([.. chat.Topics.Select(t => (JsonNode)new JsonObject
                {
                    ["message_thread_id"] = t.Key, ["name"] = t.Value.Name, ["closed"] = t.Value.Closed,
                })]);
                json["messages"] = new JsonArray([.. chat.Messages.Values.Select(m => m.DeepClone())]);
                chats.Add(json);
            }
            var answers = new JsonObject();
            foreach (var (id, answer) in _callbacks)
                answers[id] = answer?.DeepClone();
            return new JsonObject { ["chats"] = chats, ["callback_answers"] = answers, ["queued_updates"] = _updates.Count };
        }
    }

    private JsonObject Queue(string kind, JsonObject item)
    {
        var update = new JsonObject { ["update_id"] = _nextUpdate++, [kind] = item };
        _updates.Add(update);
        _arrived.TrySetResult();
        _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Posted?.Invoke(update);
        return update;
    }

    // ---------- the bot's side ----------

    private async Task<JsonNode> CallAsync(string method, JsonObject args)
    {
        switch (method)
        {
            case "getMe":
                // The first_name repeats the username and the capability flags are fixed, unlike
                // Telegram, which answers with the bot's own name and settings.
                return new JsonObject
                {
                    ["id"] = BotId, ["is_bot"] = true, ["first_name"] = BotUsername, ["username"] = BotUsername,
                    ["can_join_groups"] = true, ["can_read_all_group_messages"] = false, ["supports_inline_queries"] = false,
                };
            case "getWebhookInfo":
                lock (_gate)
                    return new JsonObject { ["url"] = "", ["has_custom_certificate"] = false, ["pending_update_count"] = _updates.Count };
            case "getUpdates":
                // Only offset and timeout are read here, and limit and allowed_updates are
                // ignored. An offset of zero or below keeps every queued update, unlike Telegram,
                // where a negative offset counts back from the newest.
                return await UpdatesAsync(Long(args, "offset") ?? 0, (int)(Long(args, "timeout") ?? 0)).ConfigureAwait(false);
        }

        lock (_gate)
        {
            switch (method)
            {
                case "sendMessage":
                {
                    var chat = ChatOf(args);
                    // Tags are stripped whatever parse_mode says, no entities are returned and no
                    // length limit is checked. Telegram keeps tags as literal text when no
                    // parse_mode is set and refuses text over 4096 characters.
                    var text = Plain(Text(args, "text"));
                    if (text.Length == 0)
                        throw new BotApiError(400, "Bad Request: message text is empty");
                    var thread = (int?)Long(args, "message_thread_id");
                    if (thread is { } t)
                        TopicOf(chat, t, posting: true);
                    var message = new JsonObject
                    {
                        ["message_id"] = chat.NextMessageId++,
                        ["from"] = User(BotId, BotUsername, isBot: true),
                        ["chat"] = chat.ToJson(),
                        ["date"] = Now(),
                        ["text"] = text,
                    };
                    if (thread is not null)
                    {
                        message["message_thread_id"] = thread;
                        message["is_topic_message"] = true;
                    }
                    if (args["reply_parameters"] is JsonObject reply && Long(reply, "message_id") is { } replyTo)
                    {
                        // The copied message keeps any reply_to_message of its own, which Telegram
                        // leaves out.
                        if (chat.Messages.TryGetValue((int)replyTo, out var replied))
                            message["reply_to_message"] = replied.DeepClone();
                        else if (reply["allow_sending_without_reply"]?.GetValue<bool>() != true)
                            throw new BotApiError(400, "Bad Request: message to be replied not found");
                    }
                    if (Markup(args) is { } markup)
                        message["reply_markup"] = markup;
                    chat.Messages[message["message_id"]!.GetValue<int>()] = message;
                    return message.DeepClone();
                }
                case "editMessageText":
                {
                    var chat = ChatOf(args);
                    if (!chat.Messages.TryGetValue((int)(Long(args, "message_id") ?? 0), out var message))
                        throw new BotApiError(400, "Bad Request: message to edit not found");
                    if (message["from"]?["id"]?.GetValue<long>() != BotId)
                        throw new BotApiError(400, "Bad Request: message can't be edited");
                    var text = Plain(Text(args, "text"));
                    if (text.Length == 0)
                        throw new BotApiError(400, "Bad Request: message text is empty");
                    var markup = Markup(args);
                    if (text == message["text"]?.GetValue<string>() && JsonNode.DeepEquals(markup, message["reply_markup"]))
                        throw new BotApiError(400, "Bad Request: message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
                    message["text"] = text;
                    message["edit_date"] = Now();
                    if (markup is null)
                        message.Remove("reply_markup");
                    else
                        message["reply_markup"] = markup;
                    return message.DeepClone();
                }
                case "answerCallbackQuery":
                {
                    var id = Text(args, "callback_query_id");
                    if (!_callbacks.TryGetValue(id, out var answered) || answered is not null)
                        throw new BotApiError(400, "Bad Request: query is too old and response timeout expired or query ID is invalid");
                    // Only the text is kept, and show_alert, url and cache_time are dropped. A
                    // query never expires here, unlike Telegram, which refuses an answer that
                    // comes too late.
                    _callbacks[id] = new JsonObject { ["text"] = args["text"]?.DeepClone() };
                    return true;
                }
                case "createForumTopic":
                {
                    var chat = ChatOf(args);
                    // Only the forum flag is checked here, while Telegram also refuses a bot
                    // without the administrator right to manage topics.
                    if (!chat.IsForum)
                        throw new BotApiError(400, "Bad Request: the chat is not a forum");
                    var name = Text(args, "name");
                    if (name.Length is 0 or > 128)
                        throw new BotApiError(400, "Bad Request: TOPIC_NAME_INVALID");
                    // A topic's thread is the id of the service message that opened it.
                    var thread = chat.NextMessageId++;
                    chat.Topics[thread] = new Topic(name);
                    // The icon_color argument is ignored and the color is fixed here, unlike
                    // Telegram, which uses a color given in the call.
                    chat.Messages[thread] = new JsonObject
                    {
                        ["message_id"] = thread, ["from"] = User(BotId, BotUsername, isBot: true), ["chat"] = chat.ToJson(),
                        ["date"] = Now(), ["message_thread_id"] = thread, ["is_topic_message"] = true,
                        ["forum_topic_created"] = new JsonObject { ["name"] = name, ["icon_color"] = 7322096 },
                    };
                    return new JsonObject { ["message_thread_id"] = thread, ["name"] = name, ["icon_color"] = 7322096 };
                }
                case "closeForumTopic":
                case "reopenForumTopic":
                {
                    var topic = TopicOf(ChatOf(args), (int)(Long(args, "message_thread_id") ?? 0), posting: false);
                    var close = method == "closeForumTopic";
                    if (topic.Closed == close)
                        throw new BotApiError(400, "Bad Request: TOPIC_NOT_MODIFIED");
                    topic.Closed = close;
                    return true;
                }
                case "getFile":
                {
                    var id = Text(args, "file_id");
                    if (!_files.TryGetValue(id, out var file))
                        throw new BotApiError(400, "Bad Request: invalid file_id");
                    return new JsonObject { ["file_id"] = id, ["file_unique_id"] = id, ["file_size"] = file.Bytes.Length, ["file_path"] = file.Path };
                }
                default:
                    throw new BotApiError(404, "Not Found");
            }
        }
    }

    /// <summary>The queued updates from <paramref name="offset"/> on; the ones before it are confirmed and forgotten.
    /// With none queued the call waits up to <paramref name="timeout"/> seconds for one.</summary>
    private async Task<JsonArray> UpdatesAsync(long offset, int timeout)
    {
        var until = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            Task arrived;
            lock (_gate)
            {
                if (offset > 0)
                    _updates.RemoveAll(u => u["update_id"]!.GetValue<long>() < offset);
                if (_updates.Count > 0 || DateTime.UtcNow >= until)
                    return new JsonArray([.. _updates.Take(100).Select(u => u.DeepClone())]);
                arrived = _arrived.Task;
            }
            await Task.WhenAny(arrived, Task.Delay(until - DateTime.UtcNow)).ConfigureAwait(false);
        }
    }

    private Chat ChatOf(JsonObject args) =>
        Long(args, "chat_id") is { } id && _chats.TryGetValue(id, out var chat)
            ? chat
            : throw new BotApiError(400, "Bad Request: chat not found");

    private static Topic TopicOf(Chat chat, int thread, bool posting)
    {
        if (!chat.Topics.TryGetValue(thread, out var topic))
            throw new BotApiError(400, posting ? "Bad Request: message thread not found" : "Bad Request: TOPIC_ID_INVALID");
        if (posting && topic.Closed)
            throw new BotApiError(400, "Bad Request: TOPIC_CLOSED");
        return topic;
    }

    /// <summary>The inline keyboard to keep, or none for an empty one; each button's data must be 1–64 bytes.</summary>
    private static JsonObject? Markup(JsonObject args)
    {
        // Any reply_markup other than an inline keyboard is dropped here, where Telegram also
        // takes reply keyboards and forced replies.
        if (args["reply_markup"]?["inline_keyboard"] is not JsonArray rows || rows.All(r => r is JsonArray { Count: 0 }))
            return null;
        // A button without callback_data is refused here, so url and other button kinds that
        // Telegram accepts fail with BUTTON_DATA_INVALID.
        foreach (var button in rows.SelectMany(r => r!.AsArray()))
            if (button?["callback_data"]?.GetValue<string>() is not { } data || Encoding.UTF8.GetByteCount(data) is 0 or > 64)
                throw new BotApiError(400, "Bad Request: BUTTON_DATA_INVALID");
        return new JsonObject { ["inline_keyboard"] = rows.DeepClone() };
    }

    /// <summary>The text a parse_mode HTML message shows: its tags dropped, its entities decoded.</summary>
    private static string Plain(string html) => WebUtility.HtmlDecode(Tag().Replace(html, "")).Trim();

    private static JsonObject User(long id, string name, bool isBot) => isBot
        ? new JsonObject { ["id"] = id, ["is_bot"] = true, ["first_name"] = name, ["username"] = name }
        : new JsonObject { ["id"] = id, ["is_bot"] = false, ["first_name"] = name };

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string Text(JsonObject args, string name) => args[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static long? Long(JsonObject args, string name) => args[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

    // ---------- HTTP ----------

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync().ConfigureAwait(false);
        var path = request.Url!.AbsolutePath;
        try
        {
            // Arguments come only from a JSON body here, and the query-string and form-encoded
            // arguments that Telegram also takes are not read.
            var args = body.Length == 0 ? new JsonObject() : JsonNode.Parse(body) as JsonObject
                ?? throw new BotApiError(400, "Bad Request: the body is not a JSON object");
            if (path.StartsWith("/standin/", StringComparison.Ordinal))
            {
                Write(context.Response, 200, new JsonObject { ["ok"] = true, ["result"] = UserSide(path[9..], args) });
                return;
            }
            // /bot<token>/<method>, or /file/bot<token>/<file path> for a download.
            var file = path.StartsWith("/file/", StringComparison.Ordinal);
            var rest = file ? path[6..] : path[1..];
            var slash = rest.IndexOf('/');
            if (!rest.StartsWith("bot", StringComparison.Ordinal) || slash < 0)
                throw new BotApiError(404, "Not Found");
            var method = file ? "file" : rest[(slash + 1)..];
            var arguments = file ? rest[(slash + 1)..] : args.ToJsonString(Readable);
            try
            {
                if (rest[3..slash] != Token)
                    throw new BotApiError(401, "Unauthorized");
                if (file)
                    Download(context.Response, rest[(slash + 1)..]);
                else
                    Write(context.Response, 200, new JsonObject { ["ok"] = true, ["result"] = await CallAsync(method, args).ConfigureAwait(false) });
                Record(new BotCall(method, arguments, "ok"));
            }
            catch (BotApiError error)
            {
                Record(new BotCall(method, arguments, error.Code + " " + error.Message));
                throw;
            }
        }
        catch (BotApiError error)
        {
            Write(context.Response, error.Code, new JsonObject { ["ok"] = false, ["error_code"] = error.Code, ["description"] = error.Message });
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or IOException)
        {
            Write(context.Response, 400, new JsonObject { ["ok"] = false, ["error_code"] = 400, ["description"] = "Bad Request: " + error.Message });
        }
    }

    private JsonObject UserSide(string route, JsonObject args)
    {
        long Id(string name) => Long(args, name) ?? throw new BotApiError(400, "Bad Request: " + name + " is required");
        string From() => args["from_name"]?.GetValue<string>() ?? "User " + Id("from_id");
        return route switch
        {
            "message" => PostMessage(Id("chat_id"), Id("from_id"), From(), args["text"]?.GetValue<string>(),
                (int?)Long(args, "thread_id"), (int?)Long(args, "reply_to"), args["chat_title"]?.GetValue<string>(),
                args["forum"]?.GetValue<bool>() ?? true, args["voice"]?.GetValue<string>()),
            "press" => PressButton(Id("chat_id"), (int)Id("message_id"), Id("from_id"), From(), Text(args, "button")),
            "chats" => Snapshot(),
            _ => throw new BotApiError(404, "Not Found"),
        };
    }

    private void Download(HttpListenerResponse response, string filePath)
    {
        byte[]? bytes;
        lock (_gate)
            bytes = _files.Values.FirstOrDefault(f => f.Path == filePath).Bytes;
        if (bytes is null)
            throw new BotApiError(404, "Not Found");
        response.StatusCode = 200;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private void Record(BotCall call)
    {
        lock (_gate)
            _calls.Add(call);
        Called?.Invoke(call);
    }

    private static void Write(HttpListenerResponse response, int status, JsonObject json)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch (HttpListenerException) { }
    }

    public void Dispose()
    {
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
    }

    [GeneratedRegex(@"^\d{3,15}:[A-Za-z0-9_\-]{30,80}$")]
    private static partial Regex TokenShape();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();

    private sealed class Chat(long id, string type, string? title, bool isForum)
    {
        public long Id { get; } = id;
        public bool IsForum { get; } = isForum;
        public int NextMessageId { get; set; } = 1;
        public Dictionary<int, Topic> Topics { get; } = [];
        public Dictionary<int, JsonObject> Messages { get; } = [];

        /// <summary>
        /// A private chat's first_name is always "User &lt;id&gt;" here, not the name the user
        /// posted with, unlike Telegram, which shows the user's own name.
        /// </summary>
        public JsonObject ToJson() => type == "private"
            ? new JsonObject { ["id"] = Id, ["type"] = type, ["first_name"] = "User " + Id }
            : new JsonObject { ["id"] = Id, ["type"] = type, ["title"] = title, ["is_forum"] = IsForum };
    }

    private sealed class Topic(string name)
    {
        public string Name { get; } = name;
        public bool Closed { get; set; }
    }
}
