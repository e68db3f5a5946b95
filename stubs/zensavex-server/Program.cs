// Stand-in for the Zensavex server: runs it on 127.0.0.1 (port from the first argument, 0 for any),
// prints its origin, and serves until stopped.
using Zensavex.Stubs.ZensavexServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await StandInServer.StartAsync(port);
Console.WriteLine(server.Origin);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
