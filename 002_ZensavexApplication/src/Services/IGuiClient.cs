namespace Zensavex.Application.Services;

// Outbound JSON-RPC 2.0 client over HTTP POST, mirroring the Go GuiClient.
// Lives in Application because EnsureRunningAsync orchestrates the
// IGuiServerProcess singleton, and the wiring runs through ApplicationModule.
public interface IGuiClient
{
    /// <summary>
    /// The HTTP endpoint every JSON-RPC call is POSTed to.
    /// </summary>
    string Endpoint { get; }

    Task<bool> PingAsync(CancellationToken ct);

    // TResult may be anything System.Text.Json's default deserializer handles; null on a JSON-RPC error.
    Task<TResult?> InvokeAsync<TResult>(string method, object? @params, CancellationToken ct) where TResult : class;

    /// <summary>
    /// Coordinates the IGuiServerProcess singleton. The bool lets callers decide whether to go on
    /// and invoke.
    /// </summary>
    Task<bool> EnsureRunningAsync(CancellationToken ct);
}
