/*
 * Sends one JSON request line to a GUI process over a local named pipe and reads one JSON response
 * line back, opening a new connection for each call. PingAsync and InvokeAsync both go through
 * TrySendAsync, which returns null instead of throwing when the pipe cannot be reached or drops.
 * InvokeAsync throws IpcRemoteException only when the GUI answers with Ok false.
 * EnsureRunningAsync builds on PingAsync: if nothing answers, it asks the optional launcher to
 * start the GUI and then pings every 250 ms for up to 20 seconds.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;

namespace Zensavex.Cli.Ipc;

/// <summary>
/// <see cref="IGuiClient"/> over a Named Pipe to the already-running GUI
/// instance, using <see cref="IpcEndpoint.ResolvePipeName"/> so the CLI and
/// GUI agree without configuration (spec <c>05-ipc.md</c> §"Named Pipe endpoint").
/// </summary>
internal sealed class NamedPipeGuiClient : IGuiClient
{
    /// <summary>
    /// Every ping to an absent GUI waits this long, because a failed connect is how "no GUI
    /// listening" shows up.
    /// </summary>
    internal const int DefaultConnectTimeoutMs = 250;

    private readonly string _pipeName;
    private readonly int _connectTimeoutMs;
    private readonly IAppLauncher? _launcher;

    public NamedPipeGuiClient(string? pipeName = null, int? connectTimeoutMs = null, IAppLauncher? launcher = null)
    {
        _pipeName = pipeName ?? IpcEndpoint.ResolvePipeName(null);
        _connectTimeoutMs = connectTimeoutMs ?? DefaultConnectTimeoutMs;
        _launcher = launcher;
    }

    /// <summary>
    /// Spec <c>04-lifecycle.md</c> §"CLI launcher": tries to reach a running
    /// GUI (<see cref="PingAsync"/>); on failure launches it detached and
    /// polls for it to become reachable within a bounded budget.
    /// </summary>
    public async Task<bool> EnsureRunningAsync(CancellationToken ct)
    {
        if (await PingAsync(ct)) return true;
        // Without a launcher, or when launching fails, this returns false at once without polling.
        if (_launcher is null || !_launcher.TryLaunch(out _)) return false;

        // The deadline is checked before each delay, so the last ping can start up to one poll
        // interval past the budget. Cancelling ct during the delay throws instead of returning
        // false.
        var deadline = DateTime.UtcNow + LaunchWaitBudget;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(LaunchPollInterval, ct);
            if (await PingAsync(ct)) return true;
        }
        return false;
    }

    // Bounded wait for a freshly launched GUI to become reachable.
    private static readonly TimeSpan LaunchWaitBudget = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan LaunchPollInterval = TimeSpan.FromMilliseconds(250);

    internal string PipeName => _pipeName;

    public string Endpoint => _pipeName;

    public async Task<bool> PingAsync(CancellationToken ct)
    {
        var response = await TrySendAsync("ping", new { }, ct);
        return response is not null && response.Ok;
    }

    public async Task<TResult?> InvokeAsync<TResult>(
        string method, object? @params, CancellationToken ct) where TResult : class
    {
        var response = await TrySendAsync(method, @params, ct);
        // Null means the GUI could not be reached or sent no line. A remote failure is different
        // and throws below.
        if (response is null) return null;

        if (!response.Ok)
        {
            throw new IpcRemoteException(response.Error ?? new IpcError("failed", "Unknown error."));
        }
        if (response.Result is null) return null;

        return JsonSerializer.Deserialize<TResult>(response.Result.Value, IpcJsonOptions.Wire);
    }

    private async Task<IpcResponse?> TrySendAsync(string method, object? @params, CancellationToken ct)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // This overload throws TimeoutException when nothing accepts within
                // _connectTimeoutMs. Each catch below treats the GUI as absent.
                await pipe.ConnectAsync(_connectTimeoutMs, ct);
            }
            catch (TimeoutException)
            {
                return null; // no GUI up / no listener
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            var paramsElement = JsonSerializer.SerializeToElement(@params, IpcJsonOptions.Wire);
            var requestLine = JsonSerializer.Serialize(
                new IpcRequest(method, paramsElement), IpcJsonOptions.Wire);

            // leaveOpen keeps the pipe usable after the writer is disposed, because the response
            // is read from the same stream. The BOM-less encoding makes the line start directly
            // with JSON.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true)
            {
                AutoFlush = false,
            };
            await using (writer)
            {
                // Requests are newline-terminated lines, and the explicit flush sends the line
                // before the read begins.
                await writer.WriteLineAsync(requestLine.AsMemory(), ct);
                await writer.FlushAsync(ct);
            }

            using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
            var responseLine = await reader.ReadLineAsync(ct);
            if (string.IsNullOrEmpty(responseLine)) return null;

            return JsonSerializer.Deserialize<IpcResponse>(responseLine, IpcJsonOptions.Wire);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller, while IO failures during the exchange, such as the
            // GUI closing the pipe, become null.
            throw;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
