/*
 * Shapes agent output for display. HeadAndTail caps long text while keeping its start and end,
 * OneLine squeezes text into a single bounded line, and SummarizeInput picks one readable field
 * from a tool call's JSON input and passes it through OneLine.
 */
using System.Text;
using System.Text.Json;

namespace Zensavex.Application.Services.Automation.Runs;

public static class AgentFeed {

    public const int MaxItemChars   = 16 * 1024;
    public const int MaxLineChars   = 4 * 1024 * 1024;
    public const int MaxSummaryChars = 300;

    private const string HeadAndTailMiddle = "\n…\n";

    private static readonly string[] SummaryKeys = [
        "command",     "file_path", "notebook_path",
        "pattern",     "url",       "query",
        "description", "prompt",    "path",
    ];

    /// <summary>
    /// A max below 32 turns truncation off. Otherwise the same number of characters is kept from
    /// each end around a three-character marker. For example, max 100 gives keep 48 and a result of
    /// 99 characters.
    /// </summary>
    public static string HeadAndTail(string? text, int max, out bool truncated)
    {
        text ??= "";

        if (max < 32  ||  text.Length <= max) {
            truncated = false;

            return text;
        }

        truncated = true;

        var keep = ( max - HeadAndTailMiddle.Length ) / 2;

        return text[..keep] + HeadAndTailMiddle + text[^keep..];
    }

    /// <summary>
    /// Collapses each whitespace run to one space and drops leading and trailing whitespace. It
    /// stops once the text grows past max, then cuts to max minus one and adds an ellipsis. For
    /// example, max 5 turns "abcdefg" into "abcd…".
    /// </summary>
    public static string OneLine(string? text, int max = MaxSummaryChars)
    {
        if (string.IsNullOrEmpty(text)) {
            return "";
        }

        var builder = new StringBuilder(Math.Min(text.Length, max + 1));

        var pendingSpace = false;

        foreach (var character in text) {
            if (char.IsWhiteSpace(character)) {
                // The flag is set only after some text exists, and the space is written only
                // before a later character, so leading and trailing whitespace never appear.
                pendingSpace = builder.Length > 0;

                continue;
            }

            if (pendingSpace) {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(character);

            if (builder.Length > max) {
                break;
            }
        }

        return builder.Length > max ? builder.ToString(0, max - 1) + "…" : builder.ToString();
    }

    /// <summary>
    /// Uses the first key in SummaryKeys order that holds a non-empty string. A pattern is combined
    /// with its path as "pattern in path". Objects with no such key, and other non-null values,
    /// fall back to their raw JSON, while null or undefined input gives an empty string.
    /// </summary>
    public static string SummarizeInput(string tool, JsonElement input)
    {
        if (input.ValueKind == JsonValueKind.Object) {
            foreach (var key in SummaryKeys) {
                if (input.TryGetProperty(key, out var value)  &&  value.ValueKind == JsonValueKind.String  &&  value.GetString() is { Length: > 0 } text) {
                    if (key == "pattern"  &&  input.TryGetProperty("path", out var path)
                                          &&  path.ValueKind == JsonValueKind.String  &&  path.GetString() is { Length: > 0 } location) {
                        return OneLine(text + " in " + location);
                    }

                    return OneLine(text);
                }
            }

            return OneLine(input.GetRawText());
        } else if (input.ValueKind is not ( JsonValueKind.Undefined or JsonValueKind.Null )) {
            return OneLine(input.GetRawText());
        }

        return "";
    }
}
