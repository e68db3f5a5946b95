using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Lookups into a node's `with:` arguments: texts, numbers as text, the bool
/// word tokens, JSON arrays and scalars as lists.
/// </summary>
internal static class ActionArgs
{
    public static string? Text(RunValue with, params ReadOnlySpan<string> keys)
    {
        foreach (var key in keys)
        {
            var text = with[key] switch
            {
                RunText t => t.Value,
                RunNumber n => n.ToText(),
                RunBool b => b.Value ? "true" : "false",
                _ => null,
            };
            // Blank values fall through to the next key, so an empty first key does not hide a
            // filled alias.
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
        }
        return null;
    }

    /// <summary>
    /// Any other word, such as "maybe", and any missing or list value give fallback; a number is
    /// true when it is not zero.
    /// </summary>
    public static bool Bool(RunValue with, string key, bool fallback = false) => with[key] switch
    {
        RunBool b => b.Value,
        RunNumber n => n.Value != 0,
        RunText t => t.Value.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => fallback,
        },
        _ => fallback,
    };

    /// <summary>
    /// The value as a list of texts: a RunList gives each item's text; a value
    /// that arrived as JSON array text parses first; any other text or number
    /// is a list of one. Empty when no key yields anything.
    /// </summary>
    public static IReadOnlyList<string> Texts(RunValue with, params ReadOnlySpan<string> keys)
    {
        foreach (var key in keys)
        {
            var value = with[key];
            // Only text that starts with "[" and parses to a list is expanded, so "[draft" stays
            // one item.
            if (value is RunText t && t.Value.TrimStart().StartsWith('[') && RunValue.TryParseJson(t.Value, out var parsed) && parsed is RunList)
                value = parsed;

            List<string> items = value switch
            {
                RunList list => [.. list.Items.Select(i => Text(RunValue.Map(("v", i)), "v")).OfType<string>()],
                RunText or RunNumber => Text(with, key) is { } one ? [one] : [],
                _ => [],
            };

            // An empty list falls through to the next key, like blank text in Text.
            if (items.Count > 0)
                return items;
        }
        return [];
    }

    /// <summary>
    /// The run subject's key when its kind starts with
    /// <paramref name="kindPrefix"/> (e.g. "sprint"), or null when the run's
    /// subject is another shape (or there is none).
    /// </summary>
    public static string? SubjectKey(AutomationRun run, string kindPrefix) =>
        run.Subject is { } subject && subject.Kind.StartsWith(kindPrefix, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(subject.Key)
            ? subject.Key
            : null;

    /// <summary>A run stamp as a value; null when the run hasn't started yet.</summary>
    public static RunValue Time(DateTimeOffset? at) =>
        at is { } value ? RunValue.Of(value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)) : RunValue.Null;
}
