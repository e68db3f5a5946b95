using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Reads the tail of a Claude Code transcript (JSON lines) for <see cref="ClaudeSessionInspector"/>:
/// the last assistant turn's model, usage and session id, and the newest <c>ai-title</c> line.
/// Lines that are not whole JSON objects (the cut first line of a tail window, a line still being
/// written) are skipped, as is every line shape not read here.
/// </summary>
internal static class ClaudeTranscriptParser
{
    /// <summary>The model Claude Code names on assistant lines it writes itself (no API call).</summary>
    private const string SyntheticModel = "<synthetic>";

    /// <summary>
    /// The newest assistant turn with usage, or null when the tail has none. Its context
    /// occupancy is the turn's prompt: input plus cache writes and cache reads.
    /// </summary>
    public static ClaudeSessionUsage? ParseLastAssistant(string? tail)
    {
        if (string.IsNullOrEmpty(tail)) return null;

        DateTime? lastEvent = null;
        foreach (var line in LinesNewestFirst(tail))
        {
            using var doc = TryParse(line);
            if (doc is null) continue;
            var root = doc.RootElement;

            // The newest timestamp of any line is the transcript's last event.
            lastEvent ??= Timestamp(root);

            if (String(root, "type") != "assistant") continue;
            if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) continue;
            if (!message.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) continue;
            var model = String(message, "model");
            if (model == SyntheticModel) continue;

            var context = (Long(usage, "input_tokens") ?? 0)
                          + (Long(usage, "cache_creation_input_tokens") ?? 0)
                          + (Long(usage, "cache_read_input_tokens") ?? 0);
            return new ClaudeSessionUsage(String(root, "sessionId") ?? string.Empty, model, context,
                lastEvent ?? Timestamp(root))
            {
                ClaudeVersion = String(root, "version"),
            };
        }
        return null;
    }

    /// <summary>The newest <c>{"type":"ai-title","aiTitle":"…"}</c> line's title, or null while there is none.</summary>
    public static string? ParseLastAiTitle(string? tail)
    {
        if (string.IsNullOrEmpty(tail)) return null;
        foreach (var line in LinesNewestFirst(tail))
        {
            // Cheap filter before parsing: only title lines can answer.
            if (!line.Contains("ai-title", StringComparison.Ordinal)) continue;
            using var doc = TryParse(line);
            if (doc is null || String(doc.RootElement, "type") != "ai-title") continue;
            if (String(doc.RootElement, "aiTitle") is { Length: > 0 } title) return title;
        }
        return null;
    }

    private static IEnumerable<string> LinesNewestFirst(string text)
    {
        var lines = text.Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            if (line.Length > 0) yield return line;
        }
    }

    private static JsonDocument? TryParse(string line)
    {
        if (line[0] != '{') return null;
        try
        {
            var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static DateTime? Timestamp(JsonElement root) =>
        String(root, "timestamp") is { } text
        && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.UtcDateTime
            : null;

    private static string? String(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? Long(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}
