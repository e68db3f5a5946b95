using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The Atlassian Document Format of Jira Cloud, to and from plain text: reading a description or
/// comment document as text, and wrapping text as a document of paragraphs to send.
/// </summary>
internal static class JiraAdf
{
    /// <summary>
    /// The text of an ADF document: paragraphs, headings and list items each on their own line,
    /// hard breaks as newlines, mentions and emoji by their text, a link card by its URL.
    /// </summary>
    public static string ToPlainText(JsonElement document)
    {
        var sb = new StringBuilder();
        Append(sb, document);
        return sb.ToString().Trim();
    }

    private static void Append(StringBuilder sb, JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) return;
        var type = node.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        var attrs = node.TryGetProperty("attrs", out var a) && a.ValueKind == JsonValueKind.Object ? a : default;

        switch (type)
        {
            case "text":
                if (node.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String) sb.Append(text.GetString());
                return;
            case "hardBreak":
                sb.Append('\n');
                return;
            case "mention":
            case "emoji":
            case "status":
                if (attrs.ValueKind == JsonValueKind.Object
                    && (attrs.TryGetProperty("text", out var label) || attrs.TryGetProperty("shortName", out label))
                    && label.ValueKind == JsonValueKind.String)
                    sb.Append(label.GetString());
                return;
            case "inlineCard":
            case "blockCard":
                if (attrs.ValueKind == JsonValueKind.Object && attrs.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
                    sb.Append(url.GetString());
                break;
        }

        if (node.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in content.EnumerateArray()) Append(sb, child);
        }

        // Block nodes end their line, so two paragraphs never run together.
        if (type is "paragraph" or "heading" or "codeBlock" or "blockquote" or "listItem" or "rule" or "mediaSingle" or "tableRow" or "panel")
        {
            if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
        }
    }

    /// <summary>
    /// A version-1 document holding <paramref name="text"/>: one paragraph per blank-line-separated
    /// block, single newlines as hard breaks.
    /// </summary>
    public static JsonObject FromPlainText(string text)
    {
        var paragraphs = new JsonArray();
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var block in normalized.Split("\n\n"))
        {
            if (block.Trim().Length == 0) continue;
            var content = new JsonArray();
            var lines = block.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) content.Add(new JsonObject { ["type"] = "hardBreak" });
                if (lines[i].Length > 0) content.Add(new JsonObject { ["type"] = "text", ["text"] = lines[i] });
            }
            paragraphs.Add(new JsonObject { ["type"] = "paragraph", ["content"] = content });
        }
        return new JsonObject { ["type"] = "doc", ["version"] = 1, ["content"] = paragraphs };
    }
}
