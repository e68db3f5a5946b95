using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Names of the single per-user IPC pipe. The pipe name is derived from the
/// base pipe name and the current user name only, both sanitized.
/// </summary>
public static class IpcEndpoint
{
    public const string DefaultBasePipeName = "zensavex";

    public static string ResolvePipeName(string? basePipeName = null)
    {
        // A null, empty or whitespace-only base falls back to "zensavex", so two callers with
        // different blank inputs meet on the same pipe.
        var baseName = string.IsNullOrWhiteSpace(basePipeName) ? DefaultBasePipeName : basePipeName;
        var userName = Environment.UserName ?? "default";
        return Sanitize(baseName) + "-" + Sanitize(userName);
    }

    /// <summary>
    /// Lowercases, then maps every character outside a-z, 0-9, underscore and hyphen to an
    /// underscore, so "Zensavex Dev" becomes "zensavex_dev".
    /// </summary>
    private static string Sanitize(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(
            value.ToLowerInvariant(), "[^a-z0-9_-]", "_");
    }
}

public sealed record IpcRequest(
    string Method,
    JsonElement Params);

public sealed record IpcResponse(
    bool Ok,
    JsonElement? Result,
    IpcError? Error);

public sealed record IpcError(
    string Code,
    string Message);

public static class IpcJsonOptions
{
    /// <summary>
    /// Null members such as Error on success are omitted when writing, and names go out in
    /// camelCase, so Ok becomes "ok".
    /// </summary>
    public static JsonSerializerOptions Wire { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
