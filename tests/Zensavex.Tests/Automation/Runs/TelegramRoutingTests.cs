/*
 * Checks that a run's approval question goes out through Telegram and that an answer in the group
 * reaches the waiting human step. StartBotAsync builds the Bot API client, the channel, the topics
 * and TelegramRunConversation, and starts the RunEngineHarness with that conversation. It then
 * starts a TelegramUpdatePoller whose TelegramRouter hands updates to the run host. Each test
 * publishes an event, waits for the question the bot sends, answers by button, by text in the
 * run's topic or by a take command, and checks the run or the bot's reply. The first test talks to
 * FakeBotApi; the others use TelegramStandIn.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging.Abstractions;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Telegram;
using Zensavex.Domain.Dto;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations.Telegram;
using Zensavex.Stubs.TelegramBotApi;

namespace Zensavex.Tests.Automation.Runs;

public sealed class TelegramRoutingTests
{
    private const string Token = "123456789:AAHdqTcvCH1vGWJxfSeofSAs0K5PALDsawq";
    /// <summary>
    /// A group chat id and the one user id that ReadySettings lists as allowed. Answers from Owner
    /// are recorded with the responder telegram:42.
    /// </summary>
    private const long ChatId = -100777;
    private const long Owner = 42;

    /// <summary>
    /// A test.ticket event leads to one approval step on the telegram channel. Approve ends the run
    /// completed at SHIPPED, reject ends it skipped at HELD, and the message fills in the trigger's
    /// title.
    /// </summary>
    private const string Workflow = """
        schemaVersion: 1
        name: Ship it
        nodes:
          T1:
            type: trigger
            event: test.ticket
            next: H1
          H1:
            type: human
            mode: approval
            channels: [telegram]
            message: Ship {{ trigger.title }}?
            approve: SHIPPED
            reject: HELD
          SHIPPED:
            type: end
            status: completed
          HELD:
            type: end
            status: skipped
        """;

    [Fact]
    public async Task A_button_pressed_in_Telegram_answers_the_waiting_human_step_and_the_run_goes_on()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("ship", Workflow);
        using var bot = new FakeBotApi();

        // The poller and the conversation must be running before the event is published, so the
        // question has a channel to go out on.
        using var poller = await StartBotAsync(harness, bot.BaseAddress);

        // The payload map supplies trigger.title, which the template turns into the text Ship the
        // login fix?
        var published = await harness.Host.PublishAsync(new AutomationEvent("test.ticket", "", "ticket-7", "DEMO-7",
            DateTimeOffset.UtcNow, RunValue.Map(("title", RunValue.Of("the login fix"))), "test"), CancellationToken.None);
        Assert.True(published.Accepted);

        // The question reaches the run's topic with its buttons; pressing Approve comes back as an update.
        var question = await bot.WaitForMessageAsync(m => m["reply_markup"]?["inline_keyboard"]?.AsArray().Count > 0);
        Assert.Contains("Ship the login fix?", question["text"]!.GetValue<string>());
        // The first button of the first keyboard row is taken as Approve, so this relies on the
        // keyboard putting Approve first.
        var approve = question["reply_markup"]!["inline_keyboard"]![0]![0]!["callback_data"]!.GetValue<string>();
        // A callback_query from Owner that names the question's message id, chat and topic thread
        // as FakeBotApi recorded them, so the router can tie the press to that question.
        bot.Deliver(new JsonObject
        {
            ["update_id"] = 9001,
            ["callback_query"] = new JsonObject
            {
                ["id"] = "cb-1",
                ["from"] = new JsonObject { ["id"] = Owner, ["first_name"] = "Ann" },
                ["data"] = approve,
                ["message"] = new JsonObject
                {
                    ["message_id"] = question["message_id_sent"]!.GetValue<int>(),
                    ["chat"] = new JsonObject { ["id"] = ChatId },
                    ["is_topic_message"] = true,
                    ["message_thread_id"] = question["message_thread_id"]!.GetValue<int>(),
                },
            },
        });

        // The run is read until it has finished before the poller is stopped, which gives the
        // delivered update time to be handled.
        var run = await harness.FinishedAsync(published.RunId!);
        await poller.StopAsync(CancellationToken.None);
        Assert.Equal(RunStatus.Completed, run.Status);
        Assert.Contains(run.Executions, e => e.NodeId == "SHIPPED");
        Assert.Equal("telegram", run.Questions.Single().Answer?.Source);
    }

    [Fact]
    public async Task A_message_in_the_runs_topic_answers_its_waiting_question_through_the_Bot_API_stand_in()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("ship", Workflow);
        using var telegram = TelegramStandIn.Start(Token, "zx_bot");
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // Called.
        var asked = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        telegram.Called += call =>
        {
            // Only a sendMessage that carries reply_markup counts as the question; other messages
            // the bot sends are ignored.
            if (call.Method == "sendMessage" && JsonNode.Parse(call.Arguments) is JsonObject sent && sent["reply_markup"] is not null)
                asked.TrySetResult(sent);
        };
        // The group becomes known to the bot with the member's /start in it.
        telegram.PostMessage(ChatId, Owner, "Ann", "/start", chatTitle: "Team");

        using var poller = await StartBotAsync(harness, new Uri(telegram.BaseUrl));

        var published = await harness.Host.PublishAsync(new AutomationEvent("test.ticket", "", "ticket-8", "DEMO-8",
            DateTimeOffset.UtcNow, RunValue.Map(("title", RunValue.Of("the login fix"))), "test"), CancellationToken.None);
        var question = await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("Ship the login fix?", question["text"]!.GetValue<string>());

        // Ann writes her answer into the run's topic instead of pressing a button.
        telegram.PostMessage(ChatId, Owner, "Ann", "approve", threadId: question["message_thread_id"]!.GetValue<int>());

        var run = await harness.FinishedAsync(published.RunId!);
        await poller.StopAsync(CancellationToken.None);
        Assert.Equal(RunStatus.Completed, run.Status);
        Assert.Contains(run.Executions, e => e.NodeId == "SHIPPED");
        // A typed approve in the topic gives the same choice as the button. The answer has its
        // second field null, source telegram and a responder built from Owner's id.
        Assert.Equal(new RunAnswer("approve", null, "telegram", "telegram:42"), run.Questions.Single().Answer);
    }

    [Fact]
    public async Task A_Jira_tickets_run_is_the_ticket_so_its_topic_names_it_and_take_finds_it_in_progress()
    {
        await using var harness = new RunEngineHarness();
        // The same workflow, now triggered by jira.issue.assigned on the jira connection and
        // asking about trigger.issue.key instead of the title.
        harness.AddWorkflow("ship", Workflow.Replace("event: test.ticket", "event: jira.issue.assigned\n    connection: jira")
            .Replace("{{ trigger.title }}", "{{ trigger.issue.key }}"));
        using var telegram = TelegramStandIn.Start(Token, "zx_bot");
        var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var replied = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Two signals are watched. A message with reply_markup is the run's question, and a
        // message outside any thread that mentions ABC-42 is the bot's reply to the take command.
        telegram.Called += call =>
        {
            if (call.Method != "sendMessage" || JsonNode.Parse(call.Arguments) is not JsonObject sent)
                return;
            if (sent["reply_markup"] is not null)
                asked.TrySetResult();
            else if (sent["message_thread_id"] is null && sent["text"]?.GetValue<string>() is { } text && text.Contains("ABC-42"))
                replied.TrySetResult(text);
        };
        telegram.PostMessage(ChatId, Owner, "Ann", "/start", chatTitle: "Team");

        using var poller = await StartBotAsync(harness, new Uri(telegram.BaseUrl));

        // The ticket assigned to Ann, as the Jira poller publishes it; its run waits on the question in its topic.
        var issue = new IssueDetail("ABC-42", "10042", "Fix login", null, new IssueStatusInfo("1", "To Do", "new"), null, "Task", false,
            "ABC", null, null, null, [], null, DateTimeOffset.UtcNow, "https://jira.test/browse/ABC-42", [], [], null, false, true);
        // AssignedEvent builds the event the issue poller would publish for this issue, so the run
        // is tied to ABC-42.
        var published = await harness.Host.PublishAsync(JiraEvents.AssignedEvent("jira", issue, "poller"), CancellationToken.None);
        Assert.True(published.Accepted);
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Posted with no thread id, so it lands in the group's general chat. ABC-42 already has a
        // run waiting on its question, so the reply must say so instead of starting another.
        telegram.PostMessage(ChatId, Owner, "Ann", "take ABC-42");

        Assert.Contains("is already in progress", await replied.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var topic = telegram.Calls.Single(c => c.Method == "createForumTopic");
        // The topic the bot opened for the run is named from the issue key and the title, joined
        // by a middle dot.
        Assert.Equal("ABC-42 · Fix login", JsonNode.Parse(topic.Arguments)!["name"]!.GetValue<string>());
        await poller.StopAsync(CancellationToken.None);
    }

    /// <summary>Starts the harness with the bot's run conversation, and the update poller that routes the group's messages.</summary>
    private static async Task<TelegramUpdatePoller> StartBotAsync(RunEngineHarness harness, Uri botApi)
    {
        // Builds the pieces in dependency order. The run conversation must exist before the
        // harness starts the host, and the router needs the started host as both inbox and
        // ingress, so the poller comes last.
        var files = new FolderFileSystem();
        var settings = new ReadySettings();
        // Every Bot API call goes to botApi, which is either the FakeBotApi listener or the
        // TelegramStandIn URL.
        var api = new TelegramBotApi(new Clients(), null, botApi);
        var channel = new TelegramChannel(api, settings, harness.Paths, files);
        var topics = new TelegramTopics(api, settings, harness.Paths, files);
        var conversation = new TelegramRunConversation(channel, topics, settings, harness.Store);
        await harness.StartAsync(conversation: conversation);
        var router = new TelegramRouter(channel, topics, conversation, harness.Store, harness.Paths,
            inbox: harness.Host, ingress: harness.Host);
        var poller = new TelegramUpdatePoller(api, settings, new TelegramSetupInbox(), new TelegramPollerStatusBoard(),
            new TelegramStateStore(harness.Paths, files), router);
        // Each test stops the returned poller after its checks, and the using declaration disposes
        // it.
        await poller.StartAsync(CancellationToken.None);
        return poller;
    }

    /// <summary>The bot connected to a group and one allowed member (the settings store the tests stand in for).</summary>
    private sealed class ReadySettings : ITelegramSettings
    {
        /// <summary>
        /// The accessors are empty: the configuration never changes, so no handler is kept.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }

        public bool TokenBelongsToAnotherBot => false;

        /// <summary>
        /// One bot and one group titled Team, with Owner as its only allowed member and English as
        /// the language.
        /// </summary>
        public Task<TelegramConfiguration> ReadAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new TelegramConfiguration("zx_bot", ChatId, "Team", ImmutableArray.Create(Owner), "en", 1));

        public Task<string?> ReadTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(Token);

        /// <summary>
        /// Saves and clears do nothing, so every read returns the same values.
        /// </summary>
        public Task SaveBotAsync(string token, string botUsername, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task SaveGroupAsync(long chatId, string chatTitle, IReadOnlyCollection<long> allowedUserIds,
            CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task SaveAllowedUsersAsync(IReadOnlyCollection<long> allowedUserIds, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task ClearAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class Clients : IHttpClientFactory
    {
        /// <summary>
        /// Returns a new HttpClient for each name asked for.
        /// </summary>
        public HttpClient CreateClient(string name) => new();
    }

    /// <summary>The Bot API on a 127.0.0.1 listener: topics, messages and a queue of updates the test delivers.</summary>
    private sealed class FakeBotApi : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Updates the test delivers, drained by the next getUpdates.
        /// </summary>
        private readonly ConcurrentQueue<JsonObject> _updates = new();
        /// <summary>
        /// A copy of each sendMessage body, kept for WaitForMessageAsync.
        /// </summary>
        private readonly ConcurrentQueue<JsonObject> _sent = new();
        /// <summary>
        /// Incremented before use, so the first message id handed out is 501.
        /// </summary>
        private int _nextMessage = 500;

        public FakeBotApi()
        {
            // Port 0 lets the system pick a free loopback port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(BaseAddress.ToString());
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public Uri BaseAddress { get; }

        public void Deliver(JsonObject update) => _updates.Enqueue(update);

        /// <summary>
        /// Checks the sent messages every 25 ms, up to 400 times or about 10 seconds, and returns
        /// the earliest match.
        /// </summary>
        public async Task<JsonObject> WaitForMessageAsync(Func<JsonObject, bool> match)
        {
            for (var i = 0; i < 400; i++)
            {
                if (_sent.FirstOrDefault(match) is { } found)
                    return found;
                await Task.Delay(25);
            }

            throw new TimeoutException("No such message was sent.");
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw one of these
                // exceptions, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                // Each request is answered on its own task, so a getUpdates that waits does not
                // hold up sendMessage.
                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
            // The Bot API method is the last path segment of the request URL.
            var method = context.Request.Url!.Segments[^1];
            // Methods not listed here get true as their result.
            JsonNode? result = method switch
            {
                "getWebhookInfo" => new JsonObject { ["url"] = "", ["pending_update_count"] = 0 },
                "getUpdates" => await UpdatesAsync(),
                "createForumTopic" => new JsonObject { ["message_thread_id"] = 77, ["name"] = body["name"]?.DeepClone() },
                "sendMessage" => Sent(body),
                _ => true,
            };
            // Each result goes back wrapped in the Bot API envelope with ok set to true.
            var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["ok"] = true, ["result"] = result }.ToJsonString());
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        /// <summary>
        /// Waits at most 8 times 25 ms, 200 ms in all, for an update to arrive. It then returns all
        /// queued updates, possibly none, and each update is handed out only once.
        /// </summary>
        private async Task<JsonNode> UpdatesAsync()
        {
            // A short long-poll: whatever the test delivered, or nothing after a moment.
            for (var i = 0; i < 8 && _updates.IsEmpty; i++)
                await Task.Delay(25);
            var list = new JsonArray();
            while (_updates.TryDequeue(out var update))
                list.Add(update);
            return list;
        }

        private JsonObject Sent(JsonObject body)
        {
            var id = Interlocked.Increment(ref _nextMessage);
            var recorded = (JsonObject)body.DeepClone();
            // The id is added to the recorded copy so a test can build a callback that refers to
            // this message.
            recorded["message_id_sent"] = id;
            _sent.Enqueue(recorded);
            // The reply is a topic message only when the request named a thread, and it echoes
            // that thread id.
            return new JsonObject
            {
                ["message_id"] = id,
                ["chat"] = new JsonObject { ["id"] = ChatId },
                ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["is_topic_message"] = body["message_thread_id"] is not null,
                ["message_thread_id"] = body["message_thread_id"]?.DeepClone(),
            };
        }

        /// <summary>
        /// Closing the listener stops the ServeAsync loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
