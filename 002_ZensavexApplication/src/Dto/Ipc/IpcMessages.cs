using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Ipc;

/// <summary>A request envelope sent over the named-pipe IPC channel.</summary>
public sealed record IpcRequest(string Method, JsonElement Params);

/// <summary>A response envelope returned over the named-pipe IPC channel.</summary>
public sealed record IpcResponse(bool Ok, JsonElement? Result, IpcError? Error);

/// <summary>An error projection carried inside <see cref="IpcResponse"/>.</summary>
public sealed record IpcError(string Code, string Message);

/// <summary>Shared JSON options for the IPC wire envelope.</summary>
public static class IpcJsonOptions
{
    /// <summary>Options used to (de)serialize the IPC request/response envelopes.</summary>
    public static JsonSerializerOptions Wire { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
