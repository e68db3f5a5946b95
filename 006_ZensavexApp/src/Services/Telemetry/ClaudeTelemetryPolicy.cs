using System.Text;
using System.Text.Json;

namespace Zensavex.App.Services.Telemetry;

/// <summary>
/// Pure decisions for the Auto OTel injection: how a launch command line is shaped, and
/// whether the user has already configured OTel. Kept free of filesystem and process
/// access so it is unit-testable directly; the caller reads the probed environment and
/// the settings files.
/// </summary>
internal static class ClaudeTelemetryPolicy
{
    /// <summary>One command-line token. Quotes group but their loss is recorded for probing.</summary>
    internal readonly record struct Token(string Text, bool Quoted);

    /// <summary>
    /// An exporter key counts as user configuration unless every comma-separated entry is "none"
    /// (case-insensitive), so "none, otlp" counts.
    /// </summary>
    private static readonly string[] ExporterKeys = ["OTEL_LOGS_EXPORTER", "OTEL_METRICS_EXPORTER", "OTEL_TRACES_EXPORTER"];
    private static readonly string[] EndpointKeys = ["OTEL_EXPORTER_OTLP_ENDPOINT", "OTEL_EXPORTER_OTLP_LOGS_ENDPOINT"];

    /// <summary>
    /// Splits a command line the way the platform shell tokenises it: whitespace
    /// separates, and paired quotes group one argument. An unclosed quote still forms
    /// its token; the result is only used for safety probing, never executed.
    /// </summary>
    public static IReadOnlyList<Token> Scan(string command)
    {
        var tokens = new List<Token>();
        var current = new StringBuilder();
        var inToken = false;
        var quoted = false;
        char? quote = null;
        // Quote characters are dropped from the token text, so "a b" scans to one token a b with
        // Quoted set. A quote inside a word, as in ab"c d", joins that word and its quoted part
        // into one token.
        foreach (var c in command)
        {
            if (quote is { } q)
            {
                // Only the same quote character closes; the other kind is kept as literal text,
                // and backslashes are never escapes here.
                if (c == q)
                    quote = null;
                else
                    current.Append(c);
                continue;
            }
            if (c is '"' or '\'')
            {
                quote = c;
                // A quote alone starts a token, so an empty pair "" yields one empty, quoted token
                // rather than none.
                inToken = true;
                quoted = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inToken)
                {
                    tokens.Add(new Token(current.ToString(), quoted));
                    current.Clear();
                    inToken = false;
                    quoted = false;
                }
            }
            else
            {
                current.Append(c);
                inToken = true;
            }
        }
        // A trailing token is still emitted when the line ends inside a quote, so an unclosed
        // quote never loses text.
        if (inToken)
            tokens.Add(new Token(current.ToString(), quoted));
        return tokens;
    }

    /// <summary>
    /// Whether the command line is anything other than one PLAIN program name plus
    /// arguments — shell-composite, metacharacter-bearing, or carrying shell comment /
    /// stop-parsing syntax. Such a line can have a different tokenization under the
    /// platform shell than Zensavex's <see cref="Scan"/> models, so none of its arguments
    /// may be inspected or rewritten (the caller launches it unchanged, OTel injection
    /// skipped).
    /// </summary>
    public static bool IsComposite(string command)
    {
        char? quote = null;
        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            // Characters inside quotes are skipped, so "a|b" stays plain; an unclosed quote hides
            // everything after it.
            if (quote is { } q)
            {
                if (c == q)
                    quote = null;
                continue;
            }
            // Word starts are judged on the raw text, so a '#' or '-' right after a closing quote
            // does not count as one.
            var atTokenStart = i == 0 || char.IsWhiteSpace(command[i - 1]);
            switch (c)
            {
                case '"' or '\'':
                    quote = c;
                    break;
                case '\n' or '\r' or '|' or '&' or ';' or '<' or '>' or '`':
                    return true;
                // Only "$(" counts; a lone '$' such as a variable reference does not make the line
                // composite.
                case '$' when i + 1 < command.Length && command[i + 1] == '(':
                    return true;
                // A '#' opens a shell comment (discards the rest) only at the start of
                // a word; in PowerShell '--%' additionally stops parsing at its token.
                case '#' when atTokenStart:
                    return true;
                // "--%" counts only as a whole word: "--%x" is an ordinary argument, while "--%"
                // at the end or followed by whitespace counts.
                case '-' when atTokenStart && IsStopParsingToken(command, i):
                    return true;
            }
        }
        return false;
    }

    private static bool IsStopParsingToken(string command, int start) =>
        command.AsSpan(start).StartsWith("--%".AsSpan(), StringComparison.Ordinal) &&
        (start + 3 == command.Length || char.IsWhiteSpace(command[start + 3]));

    /// <summary>
    /// Whether the first argument is a subcommand (a bare word) rather than a flag or
    /// a quoted value. A quoted word is a quoted positional value, not a subcommand
    /// claiming the session-scoped settings injection.
    /// </summary>
    public static bool StartsWithSubcommand(IReadOnlyList<Token> tokens) =>
        tokens.Count > 1 && !tokens[1].Quoted && !tokens[1].Text.StartsWith('-');

    /// <summary>
    /// Everything the caller's <c>--settings</c> arguments resolve: the space form's
    /// following token (null when it is the last one) and the inline <c>=</c> form's
    /// value, in command order, rightmost last.
    /// </summary>
    public static IReadOnlyList<string?> SettingsValues(IReadOnlyList<Token> tokens)
    {
        var values = new List<string?>();
        // Index 0 is the program name and is never read as a settings argument.
        for (var i = 1; i < tokens.Count; i++)
        {
            switch (tokens[i].Text)
            {
                case "--settings":
                    // The value token is taken whatever it looks like, even another flag; null
                    // records a dangling "--settings" at the end.
                    values.Add(i + 1 < tokens.Count ? tokens[i + 1].Text : null);
                    break;
                // Only the exact "--settings=" prefix is matched, so "--settings=" alone yields an
                // empty value, not null.
                case var inline when inline.StartsWith("--settings=", StringComparison.Ordinal):
                    values.Add(inline["--settings=".Length..]);
                    break;
            }
        }
        return values;
    }

    /// <summary>
    /// Every OTel variable in Claude Code's documented surface: any exporter set to
    /// something other than <c>none</c>, or any non-blank endpoint, means the user's
    /// own reporting is configured and Auto's session-scoped injection yields.
    /// <paramref name="processEnvironment"/> is the login-shell probe;
    /// <paramref name="settingsJsonTexts"/> are the raw contents of the user
    /// settings files, parsed here; a file that cannot be parsed is skipped.
    /// </summary>
    public static bool UserConfiguresOtel(
        IReadOnlyDictionary<string, string> processEnvironment,
        IEnumerable<string> settingsJsonTexts)
    {
        // The probed environment is checked first and wins over the settings files; files are read
        // only when it configures nothing.
        if (ConfiguresOtel(processEnvironment))
            return true;
        foreach (var text in settingsJsonTexts)
        {
            // Blank file contents are skipped before parsing, as are files whose root is not an
            // object.
            if (string.IsNullOrWhiteSpace(text))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    continue;
                // Claude Code's documented differentiator: a set helper is a configured
                // user wiring regardless of its output (possibly empty) or environment.
                if (root.TryGetProperty("otelHeadersHelper", out var helper) &&
                    helper.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(helper.GetString()))
                    return true;
                // A file with malformed JSON is ignored in the catch below and does not stop the
                // check of later files.
                if (ConfiguresOtel(EnvOf(root)))
                    return true;
            }
            catch (JsonException)
            {
            }
        }
        return false;
    }

    /// <summary>The <c>env</c> map of a parsed settings document, values stringified.</summary>
    public static IReadOnlyDictionary<string, string> EnvOf(JsonElement settingsRoot)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        if (settingsRoot.ValueKind == JsonValueKind.Object &&
            settingsRoot.TryGetProperty("env", out var envObj) &&
            envObj.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in envObj.EnumerateObject())
                env[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()!
                    : prop.Value.ToString();
        }
        return env;
    }

    private static bool ConfiguresOtel(IReadOnlyDictionary<string, string> env)
    {
        foreach (var key in ExporterKeys)
        {
            // Blank values and lists made only of "none" mean no exporter; any other entry, such
            // as "otlp" in "none,otlp", counts as user configuration.
            if (env.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw) &&
                !raw.Split(',').All(v => string.Equals(v.Trim(), "none", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        foreach (var key in EndpointKeys)
        {
            if (env.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The caller's resource attributes with Zensavex's own <c>zensavex.launch_id</c> claim
    /// stripped, renormalized to the strict <c>key=value,key=value</c> subset: each
    /// pair keeps its raw first-<c>=</c> split, and both tokens are trimmed and
    /// validated by <see cref="IsValidResourceToken"/>. Pairs without a key, pairs
    /// whose value carries '=' and invalid pairs drop. Null when nothing survives.
    /// </summary>
    public static string? AcceptedResourcePairs(string? attributes)
    {
        if (string.IsNullOrWhiteSpace(attributes))
            return null;
        var kept = new List<string>();
        // Pairs are split on every comma, so a comma inside a value splits it; the parts without
        // '=' are then dropped.
        foreach (var pair in attributes.Split(','))
        {
            var eq = pair.IndexOf('=');
            // Zero means an empty key ("=v") and -1 means no '=' at all; both pairs are dropped.
            if (eq <= 0)
                continue;
            var key = pair[..eq].Trim();
            // For "a=b=c" the value is "b=c", which holds '=' and drops the whole pair.
            var value = pair[(eq + 1)..].Trim();
            // Any caller-supplied zensavex.launch_id is removed here, so a value Zensavex adds later
            // never ends up as a duplicate.
            if (key == "zensavex.launch_id" ||
                !IsValidResourceToken(key) || !IsValidResourceToken(value) || value.Contains('='))
                continue;
            kept.Add(key + "=" + value);
        }
        return kept.Count == 0 ? null : string.Join(",", kept);
    }

    /// <summary>
    /// The SDK's strict accepted subset, escape-aware: each character must be
    /// visible ASCII and not ',', ';' or '\\', EXCEPT a well-formed '%' followed by
    /// two hex digits (the OTel spec's encoded-value escape — decoded once by the
    /// SDK). A dangling or malformed '%' drops the pair. Tokens are 1 to 255 characters.
    /// </summary>
    public static bool IsValidResourceToken(string token)
    {
        if (token.Length == 0 || token.Length > 255)
            return false;
        for (var i = 0; i < token.Length; i++)
        {
            var c = token[i];
            // The range '!' to '~' is printable ASCII without space, so internal spaces, tabs and
            // non-ASCII characters all reject the token.
            if (c is < '!' or > '~' or ',' or ';' or '\\')
                return false;
            // Each '%' needs two hex digits after it: "%2C" passes, while "%2" and "%zz" fail.
            // Those digits are checked again by this loop, which they pass.
            if (c == '%' &&
                (i + 2 >= token.Length || !Uri.IsHexDigit(token[i + 1]) || !Uri.IsHexDigit(token[i + 2])))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A path safe to embed raw in a shell script: no line breaks, and none of the
    /// characters shell expansion acts on inside quotes — '!', '"', '$', or '`'.
    /// Windows adds '%' (cmd.exe expansion); elsewhere '\\' is rejected. Single quotes
    /// remain allowed; callers single-quote, escaping embedded quotes.
    /// </summary>
    public static bool IsShellSafePath(string path, bool windows)
    {
        foreach (var c in path)
        {
            // Single quotes are allowed here because the callers escape them. On Windows,
            // backslash is the path separator and stays allowed.
            if (c is '\n' or '\r' or '!' or '"' or '$' or '`' || (windows ? c == '%' : c == '\\'))
                return false;
        }
        return true;
    }

    /// <summary>The path's file name, split on either system's separator.</summary>
    public static string FileNameOf(string path)
    {
        // Both separators are always checked, whatever the platform, so a backslash in a Unix name
        // also splits it. A trailing separator gives an empty name.
        var slash = path.LastIndexOfAny(['/', '\\']);
        return slash < 0 ? path : path[(slash + 1)..];
    }
}
