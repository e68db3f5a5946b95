/*
 * Starts NamedPipeIpcServer on a pipe name unique to the run, over an empty service provider, and
 * pings it twice from separate client connections. The server is stopped in the finally block even
 * when an assertion fails. PingAsync writes one JSON request line and reads one JSON response
 * line, both UTF-8 without a byte order mark.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Zensavex.App.Services.Ipc;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Tests.App;

public class NamedPipeIpcServerTests
{
    [Fact]
    public async Task The_running_server_answers_ping_on_its_pipe_with_its_version_and_instance()
    {
        // A pipe of the test's own, so a Zensavex running on this machine is never reached.
        var pipeName = IpcEndpoint.ResolvePipeName("zensavex-test-" + Guid.NewGuid().ToString("N")[..8]);
        // An empty provider: the ping is expected to be answered without any registered services.
        await using var services = new ServiceCollection().BuildServiceProvider();
        var server = new NamedPipeIpcServer(services, NullLogger<NamedPipeIpcServer>.Instance, pipeName);
        // The 20-second token bounds the start and both pings, so a server that never answers
        // fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await server.StartAsync(timeout.Token);
        try
        {
            var first = await PingAsync(pipeName, timeout.Token);
            var second = await PingAsync(pipeName, timeout.Token);

            Assert.True(first.Ok);
            Assert.Null(first.Error);
            var ping = first.Result!.Value.Deserialize<IpcPingResult>(IpcJsonOptions.Wire)!;
            Assert.False(string.IsNullOrEmpty(ping.Version));
            Assert.False(string.IsNullOrEmpty(ping.ServerInstanceId));
            // One process run, one instance id: a second connection meets the same server.
            Assert.Equal(ping.ServerInstanceId, second.Result!.Value.Deserialize<IpcPingResult>(IpcJsonOptions.Wire)!.ServerInstanceId);
        }
        finally
        {
            await server.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>The client side as the command-line program speaks it: one request line, one response line.</summary>
    private static async Task<IpcResponse> PingAsync(string pipeName, CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The connect gives up after 5000 milliseconds or when the token is cancelled.
        await pipe.ConnectAsync(5000, ct);
        var request = JsonSerializer.Serialize(
            new IpcRequest("ping", JsonSerializer.SerializeToElement(new { }, IpcJsonOptions.Wire)), IpcJsonOptions.Wire);
        // The writer is created with leaveOpen so that disposing it, once the line is flushed,
        // does not close the pipe before the reply is read.
        await using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true))
        {
            await writer.WriteLineAsync(request.AsMemory(), ct);
            await writer.FlushAsync(ct);
        }
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        // The reply is null if the server closes the pipe without writing a line; the Deserialize
        // call then throws.
        var line = await reader.ReadLineAsync(ct);
        return JsonSerializer.Deserialize<IpcResponse>(line!, IpcJsonOptions.Wire)!;
    }
}
