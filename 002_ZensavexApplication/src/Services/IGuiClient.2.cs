namespace Zensavex.Application.Services;

/// <summary>
/// Outbound IPC from the zensavex CLI to a running GUI instance. Pings the GUI
/// on connect; falls back to spawning it if not running.
/// </summary>
public interface IGuiClient
{
    /// <summary>
    /// The address the client connects to; useful in error messages when the GUI cannot be reached.
    /// </summary>
    string Endpoint { get; }

    /// <summary>
    /// False means no GUI answered before cancellation; it does not spawn one.
    /// </summary>
    Task<bool> PingAsync(CancellationToken ct);

    /// <summary>
    /// Invokes a JSON-RPC method at the GUI and returns its result,
    /// deserialized into <typeparamref name="TResult"/> with the shared
    /// <see cref="Dto.IpcJson.Options"/>. A non-null result within
    /// <paramref name="ct"/>'s deadline means the GUI applied the change.
    /// </summary>
    /// <remarks>
    /// The reference-type constraint lets callers treat a null result as an
    /// error without threading Nullable&lt;T&gt; through the shim.
    /// </remarks>
    Task<TResult?> InvokeAsync<TResult>(string method, object? @params, CancellationToken ct)
        where TResult : class;

    /// <summary>
    /// Returns true if a GUI is already listening; otherwise spawns one and
    /// retries the ping with bounded backoff. Returns false if neither path
    /// established a session within the timeout.
    /// </summary>
    Task<bool> EnsureRunningAsync(CancellationToken ct);
}
