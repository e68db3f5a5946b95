// Stand-in for the Telegram Bot API server: serves one bot, whose token is the first argument, on
// 127.0.0.1 (port from the second argument, 0 for any; the bot's username from the third), prints its base
// URL and serves until stopped, printing each call the bot makes with its arguments and answer and each update posted
// through /standin/message and /standin/press. Zensavex is pointed at it with ZENSAVEX_TELEGRAM_ENDPOINT.
using System.Text.Encodings.Web;
using System.Text.Json;
using Zensavex.Stubs.TelegramBotApi;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: telegram-bot-api-standin TOKEN [PORT] [BOT_USERNAME]");
    return 2;
}
var port = args.Length > 1 && int.TryParse(args[1], out var p) ? p : 0;
using var server = TelegramStandIn.Start(args[0], args.Length > 2 ? args[2] : "zensavex_standin_bot", port);
Console.WriteLine(server.BaseUrl);
server.Called += call => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {call.Method} {call.Arguments} -> {call.Answer}");
var readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
server.Posted += update => Console.WriteLine($"{DateTime.Now:HH:mm:ss} update {update.ToJsonString(readable)}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
