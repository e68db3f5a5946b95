using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Deterministic patterns for listener directives — the primary resolution path. The classifier
/// is only the fallback for free-form implicit intent, so a clear directive never spends a model
/// call or depends on one being reachable.
/// </summary>
public static partial class TelegramIntentPatterns
{
    /// <summary>Whether a string is a work ticket key, shapes match an external issue tracker.</summary>
    public static bool IsTicketKey(string? key) => key is not null && TicketKey().IsMatch(key);

    /// <summary>
    /// Recognises "take ABC-42" / "возьми ABC-42": an imperative verb followed by a ticket key.
    /// Returns the normalized (upper-cased) key; anything looser is left to the classifier.
    /// </summary>
    public static bool TryStart(string text, out string key)
    {
        // key is always assigned, empty on failure, to satisfy the out parameter.
        key = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Trimming lets leading spaces pass the ^ anchor; the pattern has no end anchor, so text
        // after the key is allowed.
        var m = Start().Match(text.Trim());
        if (!m.Success) return false;
        // IgnoreCase lets "take abc-42" match, and the key is upper-cased here so it agrees with
        // IsTicketKey.
        key = m.Groups["key"].Value.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// Recognises a status request: /status, or the idiomatic asker in either language. Kept
    /// narrow on purpose — a group message that merely mentions a ticket key is a chat about the
    /// work, not a directive, and stays unanswered.
    /// </summary>
    public static bool IsStatus(string text) => text is not null && Status().IsMatch(text.Trim());

    /// <summary>
    /// The command name of a message that starts with /command, without the slash, lower-cased.
    /// A /command addressed to another bot (/status@OtherBot) is not ours.
    /// </summary>
    public static string? Command(string text, string botUsername)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = CommandPattern().Match(text.Trim());
        if (!m.Success) return null;
        var addressed = m.Groups["bot"].Value;
        // An unaddressed command is taken as ours; only a different bot name rejects it, compared
        // case-insensitively.
        if (addressed.Length > 0 && !string.Equals(addressed, botUsername, StringComparison.OrdinalIgnoreCase))
            return null;
        return m.Groups["name"].Value.ToLowerInvariant();
    }

    /// <summary>
    /// At least two characters before the dash, starting with a letter: "AB-1" passes, "A-1" does
    /// not; \z rejects a trailing newline that $ would allow.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][A-Z0-9_]+-\d+\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TicketKey();

    /// <summary>
    /// The lookahead stops "ABC-42x" or "ABC-42-1" from yielding ABC-42, while "take ABC-42 please"
    /// still matches.
    /// </summary>
    [GeneratedRegex(@"^/?(?:возьми(?:\s+в\s+работу)?|бери|начни(?:\s+работу\s+над)?|take|start)\s+(?<key>[A-Z][A-Z0-9_]+-\d+)(?![\w-])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex Start();

    /// <summary>
    /// "статус", "что в работе", "status", "what's in progress", optionally as /status.
    /// Deliberately the whole message: "статус отличный!" is a remark, not a question.
    /// </summary>
    [GeneratedRegex(@"^(?:/status(?:@\w+)?|статус|что\s+в\s+работе\??|status|what'?s\s+in\s+progress\??)[.!?]*\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex Status();

    /// <summary>
    /// A name over 32 characters, or one glued to other text like "/statusx!", fails the match and
    /// is not a command.
    /// </summary>
    [GeneratedRegex(@"^/(?<name>[A-Za-z0-9_]{1,32})(?:@(?<bot>\w+))?(?:\s|\z)", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex CommandPattern();
}
