using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.App.Services.Ipc;

/// <summary>
/// Client side of activation forwarding: sends a single request over the named pipe the
/// already-running Zensavex serves and reports whether that instance acknowledged it.
///
/// Exception policy: <see cref="TrySend"/> returns false for EVERY transport failure (refused
/// connect, timeout, write/read error, malformed or unsuccessful result) — the caller treats all
/// of them as "no receiving instance". Nothing is thrown.
/// </summary>
internal static class ActivationForwarder {

    /// <summary>Asks the running Zensavex to focus the worktree with <paramref name="worktreePath"/> (raw hook cwd).</summary>
    internal static bool TrySendWorktreeFocus(string worktreePath, int connectTimeoutMs = 500)
        => TrySend("worktree.focus", new IpcWorktreeFocusParams(worktreePath), connectTimeoutMs);

    /// <summary>Asks the running Zensavex to activate a tab by token. The
    /// entity id, when supplied, asks the consumer to open that exact agent entry.</summary>
    internal static bool TrySendInboxFocus(string tabToken, Guid? entityId = null, int connectTimeoutMs = 500)
        => TrySend("inbox.focus", new IpcInboxFocusParams(tabToken, entityId), connectTimeoutMs);

    /// <summary>Asks the running Zensavex to activate its window; success means activation was delivered.</summary>
    internal static bool TrySendAppActivate(int connectTimeoutMs = 500)
        => TrySend("app.activate", new IpcAppActivateParams(), connectTimeoutMs);

    /// <summary>
    /// Blocks the calling thread on the async send; any exception, including JSON errors, becomes
    /// false.
    /// </summary>
    private static bool TrySend(string method, object paramsObj, int connectTimeoutMs) {
        try {
            return SendAsync(method, paramsObj, connectTimeoutMs).GetAwaiter().GetResult();
        } catch {
            return false;
        }
    }

    private static async Task<bool> SendAsync(string method, object paramsObj, int connectTimeoutMs) {
        // A using declaration disposes the pipe on every return path, including the early connect
        // failures.
        using var pipe = new NamedPipeClientStream(".", IpcEndpoint.ResolvePipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
        try {
            // The timeout bounds only the connect; the later write and read have no timeout of
            // their own.
            await pipe.ConnectAsync(connectTimeoutMs);
        } catch (TimeoutException) {
            return false; // no listener — the running instance is unreachable
        } catch (IOException) {
            return false;
        }

        // Parameters are serialized to an element first so the request envelope carries them as a
        // typed JSON value with the same wire options.
        var paramsElement = JsonSerializer.SerializeToElement(paramsObj, IpcJsonOptions.Wire);
        var requestLine = JsonSerializer.Serialize(new IpcRequest(method, paramsElement), IpcJsonOptions.Wire);

        // The writer is disposed with leaveOpen so the pipe stays usable for the reply; the
        // explicit flush pushes the single line out before the read starts.
        await using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = false }) {
            await writer.WriteLineAsync(requestLine);
            await writer.FlushAsync();
        }

        using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
        // The protocol is one request line, one response line; a closed pipe yields null and
        // counts as failure.
        var responseLine = await reader.ReadLineAsync();
        if (string.IsNullOrEmpty(responseLine)) return false;
        var response = JsonSerializer.Deserialize<IpcResponse>(responseLine, IpcJsonOptions.Wire);
        // A null or unsuccessful response is reported the same way as no instance.
        return response is { Ok: true };
    }
}
