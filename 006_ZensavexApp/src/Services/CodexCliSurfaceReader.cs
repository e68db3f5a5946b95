using System.Text.Json;

namespace Zensavex.App.Services;

/// <summary>
/// Reads what the installed Codex CLI advertises (<see cref="CodexCliSurface"/>) from
/// <c>codex debug models</c>. The answer is kept for the life of the process once read; a CLI
/// that is missing, fails, runs past its time or answers in an unknown shape gives
/// <see cref="CodexCliSurface.Fallback"/>, so the pickers are never empty.
/// </summary>
public sealed class CodexCliSurfaceReader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private CodexCliSurface? _read;

    public async Task<CodexCliSurface> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_read is { } known) return known;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_read is { } again) return again;
            var output = AgentCliLocator.Locate("codex") is { } codex
                ? await RunAsync(codex, cancellationToken).ConfigureAwait(false)
                : null;
            var models = output is null ? null : ParseModels(output);
            // Only a real answer is kept; a fallback is asked again next time.
            if (models is { Count: > 0 })
            {
                _read = new CodexCliSurface(models, CodexCliSurface.Fallback.SandboxModes, CodexCliSurface.Fallback.ApprovalPolicies);
                return _read;
            }
            return CodexCliSurface.Fallback;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static Task<string?> RunAsync(string codex, CancellationToken cancellationToken)
        => AgentCliVersionProbe.RunAsync(codex, ["debug", "models"], null, Timeout, cancellationToken);

    /// <summary>
    /// The model catalog Codex prints: a JSON object with a <c>models</c> array (or the bare
    /// array), each entry with <c>slug</c>, <c>display_name</c>, <c>description</c>,
    /// <c>priority</c>, <c>visibility</c> (<c>list</c> when shown), <c>default_reasoning_level</c>
    /// and <c>supported_reasoning_levels</c> (strings or objects with <c>effort</c>).
    /// </summary>
    internal static IReadOnlyList<CodexModelEntry>? ParseModels(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var array = doc.RootElement.ValueKind switch
            {
                JsonValueKind.Array => doc.RootElement,
                JsonValueKind.Object when doc.RootElement.TryGetProperty("models", out var m) && m.ValueKind == JsonValueKind.Array => m,
                _ => default,
            };
            if (array.ValueKind != JsonValueKind.Array) return null;

            var models = new List<CodexModelEntry>();
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || Str(item, "slug") is not { Length: > 0 } slug) continue;
                var efforts = new List<string>();
                if (item.TryGetProperty("supported_reasoning_levels", out var levels) && levels.ValueKind == JsonValueKind.Array)
                {
                    foreach (var level in levels.EnumerateArray())
                    {
                        var effort = level.ValueKind == JsonValueKind.String ? level.GetString()
                            : level.ValueKind == JsonValueKind.Object ? Str(level, "effort") : null;
                        if (!string.IsNullOrEmpty(effort)) efforts.Add(effort);
                    }
                }
                models.Add(new CodexModelEntry(
                    slug,
                    Str(item, "display_name") ?? slug,
                    Str(item, "description") ?? string.Empty,
                    item.TryGetProperty("priority", out var p) && p.TryGetInt32(out var priority) ? priority : int.MaxValue,
                    !item.TryGetProperty("visibility", out var v) || v.ValueKind != JsonValueKind.String || v.GetString() == "list",
                    Str(item, "default_reasoning_level") ?? string.Empty,
                    efforts));
            }
            return models.OrderBy(m => m.Priority).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
