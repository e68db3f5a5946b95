// Stand-in for the code-host and tracker servers: serves the routes of the JSON data file named by the
// first argument on 127.0.0.1 (port from the second argument, 0 for any), prints its base URL, and
// serves until stopped, printing each request it answered. Each provider account's base URL is pointed at that address.
using Zensavex.Stubs.CodeHostServer;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: code-host-server-standin DATA.json [PORT]");
    return 2;
}
var port = args.Length > 1 && int.TryParse(args[1], out var p) ? p : 0;
using var server = CodeHostStandIn.Start(File.ReadAllText(args[0]), port);
Console.WriteLine(server.BaseUrl);
// Each request the server answered, one line each, so a run can see the calls and writes it made.
_ = Task.Run(async () =>
{
    for (var seen = 0; ; await Task.Delay(250))
        foreach (var r in server.Requests.Skip(seen).ToList())
        {
            seen++;
            Console.WriteLine($"{r.Method} {r.Path}{(r.Query.Length > 0 ? "?" + r.Query : "")} {r.Body}");
        }
});
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
