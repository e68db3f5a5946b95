namespace Zensavex.App.Services;

/// <summary>
/// Splits a shell command line into argument tokens: single or double quotes group a run of text
/// into one token, and whitespace ends a token only outside quotes. Adjacent quoted runs join one
/// token, an empty quoted run counts as a token, and an unterminated quote runs to the end of the
/// command.
/// </summary>
/// <remarks>
/// Nothing is expanded or escaped: a substitution or a backslash is returned as the literal text
/// in which the recorded command wrote it.
/// </remarks>
internal static class ShellCommandLine
{
    /// <param name="command">The raw command line.</param>
    /// <returns>The command's arguments, in order; empty for a blank command.</returns>
    public static IReadOnlyList<string> Tokenize(string command)
    {
        var tokens = new List<string>();
        var token = new System.Text.StringBuilder();
        var started = false;
        // Null outside quotes; otherwise the quote character that opened the run, which only the
        // same character closes.
        char? quote = null;
        foreach (var c in command)
        {
            if (quote is { } q)
            {
                // The other quote kind inside a run is kept as literal text, and whitespace there
                // does not end the token.
                if (c == q)
                    quote = null;
                else
                    token.Append(c);
                continue;
            }
            if (c is '"' or '\'')
            {
                quote = c;
                // Marks a token started even if the quoted run is empty, so '' yields an empty
                // token.
                started = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                // Runs of whitespace between tokens add nothing, so no empty tokens come from
                // spacing.
                if (started)
                {
                    tokens.Add(token.ToString());
                    token.Clear();
                    started = false;
                }
            }
            else
            {
                token.Append(c);
                started = true;
            }
        }
        // Flushes the last token, including one left open by an unterminated quote.
        if (started)
        {
            tokens.Add(token.ToString());
        }
        return tokens;
    }
}
