using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Ipc;

/// <summary>
/// Serves the command-line program and the other local callers on the per-user pipe that
/// <see cref="IpcEndpoint"/> names (a Unix socket on Linux and macOS). Each connection carries one
/// JSON request line and gets one JSON response line, which <see cref="IpcDispatcher"/> produces.
/// </summary>
internal sealed class NamedPipeIpcServer : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<NamedPipeIpcServer> _logger;
    private readonly string _pipeName;
    private readonly IpcDispatcher _dispatcher;

    public NamedPipeIpcServer(IServiceProvider services, ILogger<NamedPipeIpcServer> logger)
        : this(services, logger, IpcEndpoint.ResolvePipeName())
    {
    }

    internal NamedPipeIpcServer(IServiceProvider services, ILogger<NamedPipeIpcServer> logger, string pipeName)
    {
        _services = services;
        _logger = logger;
        _pipeName = pipeName;
        // One id per process run, so a client can tell a restarted app from the one it talked to.
        _dispatcher = new IpcDispatcher(services, logger, Guid.NewGuid().ToString("N"));
    }

    internal string PipeName => _pipeName;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("IPC server listening on pipe {PipeName}", _pipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Could not open the IPC pipe {PipeName}", _pipeName);
                return;
            }

            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "IPC connection failed");
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            // Each connection is served on its own, so a slow request never holds up the next one.
            _ = Task.Run(() => ServeAsync(pipe, stoppingToken), CancellationToken.None);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
                var requestLine = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(requestLine))
                {
                    return;
                }

                var response = await _dispatcher.DispatchAsync(
                    requestLine,
                    new Lazy<bool>(() => IpcPeer.IsTrusted(pipe)),
                    ct).ConfigureAwait(false);

                var responseLine = JsonSerializer.Serialize(response, IpcJsonOptions.Wire);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true);
                await writer.WriteLineAsync(responseLine.AsMemory(), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (IOException ex)
            {
                _logger.LogDebug(ex, "IPC client went away");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IPC request failed");
            }
        }
    }
}
